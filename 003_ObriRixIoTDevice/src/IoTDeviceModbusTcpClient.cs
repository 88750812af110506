/*
 * An abstract Modbus TCP client built on a TouchSocket ModbusTcpMaster. Each connect call discards
 * any existing master and builds a new one from IP and Port. Subclasses therefore need a connect
 * before any Modbus request. ConnectAsync adds a console logger and TCP reconnection, while
 * Connect sets only the remote host. The raw SendAndRecvAsync and SendAsync of the device
 * interface always return a failed result, because requests must go through the master.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Interface;
using System.Net.Sockets;
using TouchSocket.Core;
using TouchSocket.Modbus;
using System.Buffers;
using Microsoft.Extensions.Logging;
using TouchSocket.Sockets;

namespace ObriRix.IoTDevice
{
    public abstract class IoTDeviceModbusTcpClient : IIoTDeviceTcpClient
    {
        /// <summary>
        /// This is null until Connect or ConnectAsync runs, and each of those calls replaces it.
        /// </summary>
        protected TouchSocket.Modbus.ModbusTcpMaster _tcpClient;
        public string IP { get; protected set; }
        public int Port { get; protected set; }

        /// <summary>
        /// 发送和接收的超时时间
        /// </summary>
        public int TimeoutMilliseconds { get; private set; }

        public IoTDeviceModbusTcpClient(string ip, int port, int timeoutMilliseconds = 10000)
        {
            this.IP = ip;
            this.Port = port;
            this.TimeoutMilliseconds = timeoutMilliseconds;
          
        }
        /// <summary>
        /// 是否已经连接
        /// </summary>
        public virtual bool IsConnected => this._tcpClient?.Online ?? false;

        /// <summary>
        /// 异步连接
        /// </summary>
        /// <returns></returns>
        public virtual async Task<Result> ConnectAsync()
        {
            // The old master is closed and disposed before it is replaced, so its socket is not
            // left open beside the new one.
            _tcpClient?.SafeClose();
            _tcpClient?.SafeDispose();
            this._tcpClient = new ModbusTcpMaster();
            await this._tcpClient.SetupAsync(new TouchSocketConfig()
           .SetRemoteIPHost(this.IP + ":" + this.Port)
           .ConfigureContainer(a =>
           {
               a.AddConsoleLogger();
           }).ConfigurePlugins(a =>
           {
               // The reconnection plugin restores the link after it drops, so IsConnected can
               // become true again without another ConnectAsync call.
               a.UseTcpReconnection();
           }));

            // TryConnectAsync reports a failure in the returned Result rather than by throwing.
            return await this._tcpClient.TryConnectAsync();
        }

        /// <summary>
        /// 同步连接
        /// </summary>
        public virtual Result Connect()
        {
            _tcpClient?.SafeClose();
            _tcpClient?.SafeDispose();
            this._tcpClient = new ModbusTcpMaster();
            // No logger or reconnection plugin is added here, so a dropped link stays down until
            // Connect or ConnectAsync runs again.
            this._tcpClient.Setup(new TouchSocketConfig()
            .SetRemoteIPHost(this.IP + ":" + this.Port));

            return this._tcpClient.TryConnect();
        }

        /// <summary>
        /// 关闭客户端
        /// </summary>
        public void Close()
        {
            // Close keeps the instance, and a later Connect or ConnectAsync replaces it anyway.
            _tcpClient?.SafeClose();
        }

        public void Dispose()
        {
            this._tcpClient?.SafeClose();
            this._tcpClient?.Dispose();
        }

        /// <summary>
        /// 发送报文并等待响应
        /// </summary>
        /// <param name="data"></param>
        /// <returns>完整的响应数据</returns>
        public Task<IoTResult<byte[]>> SendAndRecvAsync(byte[] data, int? recvTimeoutMilliseconds = default)
        {
            // This always fails without touching the network. The message says Modbus TCP requests
            // must use its own client.
            return Task.FromResult(new IoTResult<byte[]>(IoTResult.Fail("MODBUSTCP不支持这样发请求，请使用他的客户端通讯")));
        }

        public Task<IoTResult> SendAsync(byte[] data)
        {
            return Task.FromResult(IoTResult.Fail("MODBUSTCP不支持这样发请求，请使用他的客户端通讯"));
        }
    }
}
