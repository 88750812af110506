using ObriRix.IoTDevice.Enums.CAN;
using ObriRix.IoTDevice.Model.CAN.CanNet;

namespace ObriRix.IoTDevice.Interface;

/// <summary>
/// Can设备接口
/// </summary>
public interface IIoTDeviceCanClient : IDisposable
{
    /// <summary>
    /// 模块ID
    /// </summary>
    public int ModuleId { get; }

    /// <summary>
    /// 接收到Can数据处理
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    Task OnCanDataReceived(ICanFrame frame);

    /// <summary>
    /// Can解析器
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    bool CanIdResolver(ICanFrame frame);
}
