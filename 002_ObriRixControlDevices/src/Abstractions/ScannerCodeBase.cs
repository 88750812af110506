/*
 * Abstract code-scanner driver over a connector adapter. Start and Stop encode fixed command
 * strings with the adapter's encoder and send them through Write. Subclasses supply triggered
 * reading and message parsing, report decoded codes through ScannedEvent and forward raw messages
 * through DataReceived.
 */
using System;
using System.Threading.Tasks;
using ObriRix.Connections;
using ObriRix.Connections.Sockets.Tcp;
using ObriRix.Contract;
using ObriRix.Logger;

namespace ObriRix.ControlDevices.Abstractions;

/// <summary>
/// 扫码枪驱动接口抽象类 如果通过调用api（而不是扫码枪调用设备）
/// </summary>
public abstract class ScannerCodeBase<TConnectorAdapter> : ConnectorBase<TConnectorAdapter>, IScannerCode, IDevice, IRead where TConnectorAdapter : ObriRix.Connections.Adapters.ConnectorAdapter
{
    protected ScannerCodeBase()
    {
    }

    public string Code { get; protected set; }

    /// <summary>
    /// 扫码枪主动触发时接收扫描信息
    /// </summary>
    protected virtual string StartCommandLine { get; set; } = "Start";

    /// <summary>
    /// Subclasses can override the start and stop strings to match a given scanner's command
    /// protocol.
    /// </summary>
    protected virtual string StopCommandLine { get; set; } = "Stop";

    public virtual void Start()
    {
        var sendBytes = ConnectorAdapter.StringEncoder.GetBytes(StartCommandLine);
        Write(sendBytes);
    }

    public virtual void Stop()
    {
        var sendBytes = ConnectorAdapter.StringEncoder.GetBytes(StopCommandLine);
        Write(sendBytes);
    }

    protected virtual void Write(byte[] data)
    {
        try
        {
            // Bytes are sent only when the adapter is a MegaTcpClient; with any other adapter the
            // call returns without sending.
            if (ConnectorAdapter is not MegaTcpClient client) return;
            client.Connector.GetStream().Write(data, 0, data.Length);
        }
        catch (Exception e)
        {
            // Write failures go only to debug output, so Start and Stop never throw to their
            // callers.
            System.Diagnostics.Debug.WriteLine(e);
        }
    }

    public virtual event EventHandler<string> ScannedEvent;

    protected void OnScannedEvent(string code)
    {
        ScannedEvent?.Invoke(this, code);
    }

    public event EventHandler<TcpMessage> DataReceived;

    protected virtual void OnDataReceived(object sender, TcpMessage msg)
    {
        DataReceived?.Invoke(sender, msg);
    }

    /// <summary>
    /// 触发式扫描读取
    /// </summary>
    public abstract Task<string> ReadAsnyc(TimeSpan timeout);

    protected abstract string ParseMessage(object data, byte[] sourceData);
}
