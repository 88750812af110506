/*
 * A TCP link to a CAN gateway that serves as a shared bus for several CAN clients, each keyed by
 * its ModuleId. Connecting builds a TouchSocket client that frames received bytes with the
 * DataAdapter of a resolver of type T. Each received packet is unpacked into one frame and handed
 * to every subscriber whose CanIdResolver accepts it. Sending packs a frame with the same resolver
 * and retries on failure. Subscribe keeps ModuleIds unique and distinct from the bus's own
 * ModuleId, and Dispose closes the connection and disposes every subscriber.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data.Common;
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Interface;
using ObriRix.IoTDevice.Model.CAN.CanNet;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ObriRix.IoTDevice
{
    public class IoTDeviceTcpCanBus<T> : IoTDeviceTcpClient, IIoTDeviceCanBus where T : ICanetResolver
    {
        /// <summary>
        /// A concurrent dictionary is used because OnReceived enumerates it on the socket's receive
        /// path while Subscribe and UnSubscribe may run on other threads.
        /// </summary>
        private readonly ConcurrentDictionary<int, IIoTDeviceCanClient> _subscribers;
        private readonly ICanetResolver _resolver;

        public int ModuleId { get; private set; }

        public IoTDeviceTcpCanBus(int moduleId, string ip, int port, int timeoutMilliseconds = 10000)
            : base(ip, port, timeoutMilliseconds)
        {
            this.ModuleId = moduleId;
            // T needs a public parameterless constructor. This single resolver instance serves
            // Pack, UnPack and the adapter factory.
            this._resolver = Activator.CreateInstance<T>();
            this._subscribers = new ConcurrentDictionary<int, IIoTDeviceCanClient>();
        }

        public override Result Connect()
        {
            _tcpClient?.SafeClose();
            _tcpClient?.SafeDispose();
            this._tcpClient = new TcpClient();
            this._tcpClient.Setup(new TouchSocketConfig()
            .SetRemoteIPHost(this.IP + ":" + this.Port)
            .SetSendTimeout(this.TimeoutMilliseconds)
            .SetTcpDataHandlingAdapter(()=>this._resolver.DataAdapter)
            .ConfigureContainer(a =>
            {
                a.AddConsoleLogger();
            }).ConfigurePlugins(a =>
            {
                a.UseTcpReconnection();
            }));

            // 先挂接收处理，首次连接失败后由重连插件连上时也能收到数据
            this._tcpClient.Received += OnReceived;
            return this._tcpClient.TryConnect();
        }

        public override async Task<Result> ConnectAsync()
        {
            _tcpClient?.SafeClose();
            _tcpClient?.SafeDispose();
            this._tcpClient = new TcpClient();
            await this._tcpClient.SetupAsync(new TouchSocketConfig()
           .SetRemoteIPHost(this.IP + ":" + this.Port)
           .SetSendTimeout(this.TimeoutMilliseconds)
           .SetTcpDataHandlingAdapter(() => this._resolver.DataAdapter)
           .ConfigureContainer(a =>
           {
               a.AddConsoleLogger();
           }).ConfigurePlugins(a =>
           {
               a.UseTcpReconnection();
           }));

            // The handler is attached before connecting, so the first packets are not missed.
            this._tcpClient.Received += OnReceived;
            return await this._tcpClient.TryConnectAsync();
        }

        private async Task OnReceived(TouchSocket.Sockets.ITcpClient a, ReceivedDataEventArgs e)
        {
            // The received span is copied into a new array that UnPack turns into a single frame.
            byte[] data = e.ByteBlock.Span.ToArray();
            ICanFrame frame = this._resolver.UnPack(data);

            // The query runs lazily inside the foreach, and several subscribers may match. For
            // example, if the clients with ModuleId 2 and 5 both accept a frame, each receives it
            // in turn, awaited one after another. A frame that no subscriber accepts is dropped.
            IEnumerable<int> sendKey = this._subscribers.Where(p => p.Value.CanIdResolver(frame)).Select(p => p.Key);
            foreach (var p in sendKey)
            {
                // The key is looked up again because the client may have been unsubscribed after
                // the query matched it.
                if (this._subscribers.TryGetValue(p, out IIoTDeviceCanClient canClient))
                {
                    await canClient.OnCanDataReceived(frame);
                }
            }
        }


        /// <summary>
        /// 发送CAN帧，失败时最多重试3次
        /// </summary>
        /// <param name="canFrame"></param>
        /// <returns></returns>
        public virtual async Task<IoTResult> SendCanFrameAsync(ICanFrame canFrame, CancellationToken token = default)
        {
            // The result starts as a failure, so a caller still gets a failure if the helper never
            // runs an attempt.
            IoTResult result = IoTResult.Fail();
            await PollyRetryHelper.RetryOperationAsync(async a =>
            {
                // Each attempt packs the frame again and keeps its own outcome, so the method
                // returns the last attempt's result. Returning IsSucceed tells the helper whether
                // to try again.
                result = await this.SendAsync(this._resolver.Pack(canFrame));
                return result.IsSucceed;
            },
             3,
             null,
             null,
             null,
             null,
             null,
             token);
            return result;
        }


        public IoTResult Subscribe(IIoTDeviceCanClient device)
        {
            // A client may not use the bus's own ModuleId.
            if (device.ModuleId == this.ModuleId)
                return IoTResult.Fail($"订阅设备的ModuleId:{device.ModuleId},和BUS的ModuleId:{this.ModuleId}重复");

            // The same instance subscribing again succeeds, but a different instance whose
            // ModuleId is already taken is refused.
            if (this._subscribers.ContainsKey(device.ModuleId) && this._subscribers[device.ModuleId] != device)
                return IoTResult.Fail($"订阅设备的ModuleId:{device.ModuleId}重复");

            this._subscribers.AddOrUpdate(device.ModuleId, device);

            return IoTResult.Success();
        }

        public void UnSubscribe(IIoTDeviceCanClient device)
        {
            // Entries are removed by matching the instance rather than the key, so every entry
            // pointing to this device is removed.
            var result = this._subscribers.Where(x => x.Value == device);
            result.ForEach(p => _subscribers.TryRemove(p.Key, out _));
        }

        public void ClearBuffer(int moduleId)
        {

        }
        public override void Dispose()
        {
            base.Dispose();
            // Disposing the bus also disposes each subscribed client, which disposes its frame
            // queue.
            foreach (var item in this._subscribers)
            {
                item.Value?.Dispose();
            }
            this._subscribers.Clear();
        }
    }
}
