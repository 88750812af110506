using ObriRix.IoTCore;
using ObriRix.IoTDevice.Model.CAN.CanNet;

namespace ObriRix.IoTDevice.Interface;

/// <summary>
/// IO盒子设备接口
/// </summary>
public interface IIoTDeviceCanBus : IIoTDeviceTcpClient, IDisposable
{
    /// <summary>
    /// 模块ID
    /// </summary>
    public int ModuleId { get; }

    /// <summary>
    /// 向CAN总线发送数据
    /// </summary>
    /// <param name="canFrame"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    Task<IoTResult> SendCanFrameAsync(ICanFrame canFrame, CancellationToken token = default);

    /// <summary>
    /// 订阅服务
    /// </summary>
    /// <param name="device"></param>
    IoTResult Subscribe(IIoTDeviceCanClient device);

    /// <summary>
    /// 退订服务
    /// </summary>
    /// <param name="device"></param>
    void UnSubscribe(IIoTDeviceCanClient device);
}
