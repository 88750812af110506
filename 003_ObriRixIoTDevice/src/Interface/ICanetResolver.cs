using ObriRix.IoTDevice.Model.CAN.CanNet;
using TouchSocket.Core;

namespace ObriRix.IoTDevice.Interface;

/// <summary>
/// CAN网络解码器(超时时间都为1000ms)
/// </summary>
public interface ICanetResolver
{
    /// <summary>
    /// 封包
    /// </summary>
    /// <param name="canFrame"></param>
    /// <returns></returns>
    public byte[] Pack(ICanFrame canFrame);

    /// <summary>
    /// 解包
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public ICanFrame UnPack(byte[] data);

    /// <summary>
    /// 数据解析
    /// </summary>
    public SingleStreamDataHandlingAdapter DataAdapter { get; }
}
