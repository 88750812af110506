/*
 * Contract for a device reached over TCP. It exposes the address, the port and the connection
 * state, connect and close calls, and two ways to send bytes. SendAsync returns only a result.
 * SendAndRecvAsync also returns the reply bytes and waits up to a timeout.
 */
using ObriRix.IoTCore;
using TouchSocket.Core;

namespace ObriRix.IoTDevice.Interface;

/// <summary>
/// IO盒子设备接口
/// </summary>
public interface IIoTDeviceTcpClient : IDisposable
{
    /// <summary>
    /// IO盒子IP
    /// </summary>
    string IP { get; }

    /// <summary>
    /// 是否已连接
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 端口号
    /// </summary>
    int Port { get; }
    /// <summary>
    /// This is the client-level timeout value. SendAndRecvAsync also accepts
    /// recvTimeoutMilliseconds for a single call.
    /// </summary>
    int TimeoutMilliseconds { get; }

    /// <summary>
    /// 发送并等待返回(默认超时1秒)
    /// </summary>
    /// <param name="data"></param>
    /// <param name="recvTimeoutMilliseconds"></param>
    /// <returns></returns>
    Task<IoTResult<byte[]>> SendAndRecvAsync(byte[] data, int? recvTimeoutMilliseconds = null);

    /// <summary>
    /// 异步发送Can格式
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    Task<IoTResult> SendAsync(byte[] data);

    void Close();
    Result Connect();

    /// <summary>
    /// 异步连接
    /// </summary>
    /// <returns></returns>
    Task<Result> ConnectAsync();

    /// <summary>
    /// This redeclares IDisposable.Dispose, which the interface already inherits.
    /// </summary>
    void Dispose();
}
