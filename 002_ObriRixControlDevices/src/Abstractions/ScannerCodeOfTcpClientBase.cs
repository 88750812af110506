/*
 * TCP scanner built on MegaTcpClient. Initialize creates and connects the client only when the
 * first argument is an IPEndPoint, hooks its data event, and returns an empty string on success or
 * the exception message. ReadAsnyc performs one triggered scan: stop, brief pause, send the start
 * command and await a reply, parse it, stop again, and raise ScannedEvent.
 */
using System;
using System.Threading.Tasks;
using ObriRix.Connections;
using ObriRix.Connections.Sockets.Tcp;
using ObriRix.Contract;
using ObriRix.Logger;

namespace ObriRix.ControlDevices.Abstractions;

/// <summary>
/// Tcp扫描枪
/// </summary>
public abstract class ScannerCodeOfTcpClientBase : ScannerCodeBase<MegaTcpClient>
{
    public override async Task<string> Initialize(ICoreService coreService, params object[] args)
    {
        try
        {
            CoreService = coreService;
            // With no arguments or a non-endpoint first argument, no adapter is created and an
            // empty string is still returned.
            if (args.Length >= 1 && args[0] is System.Net.IPEndPoint ipEndPoint)
            {
                ConnectorAdapter = new MegaTcpClient()
                {
                    Logger = coreService.Logger,
                    Name = Name
                };
                ConnectorAdapter.DataReceived += ConnectorOnDataReceived;

                ConnectionState = await ConnectorAdapter.ConnectAsync(ipEndPoint);
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e);
            return e.Message;
        }

        return string.Empty;
    }

    private void ConnectorOnDataReceived(object sender, TcpMessage e)
    {
        var content = e.ParseStirng();
        // Messages that decode to null or empty text are dropped without logging or forwarding.
        if (string.IsNullOrEmpty(content)) return;
        Logger.LogInformation($"接收到扫码枪{Name}数据:" + content);
        OnDataReceived(this, e);
    }


    public override async Task<string> ReadAsnyc(TimeSpan timeout)
    {
        try
        {
            // Sending Stop before the new start command ends any scan still running, and the short
            // delay spaces the two commands apart.
            Stop();
            await Task.Delay(10);
            var sendBytes = ConnectorAdapter.StringEncoder.GetBytes(StartCommandLine);
            TcpMessage response = await ConnectorAdapter.WriteAndGetReplyAsync(sendBytes, timeout);
            // A null reply makes the method stop the scanner and return null without raising
            // ScannedEvent.
            if (response == null)
            {
                Stop();
                return null;
            }
            // ParseMessage receives both the decoded text and the raw bytes, and Code is set
            // before the event fires.
            Code = ParseMessage(response.ParseStirng(), response.Data);
            Stop();
            OnScannedEvent(Code);
            return Code;
        }
        catch (Exception e)
        {
            Logger.LogException(e);
            Stop();
        }

        return null;
    }
}
