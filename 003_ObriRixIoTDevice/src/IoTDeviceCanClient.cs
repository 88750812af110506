/*
 * An abstract CAN device client that queues the frames a bus delivers to it in a thread-safe
 * collection. A bus picks which frames reach it through CanIdResolver and hands them to
 * OnCanDataReceived. Subclasses implement SendAndRecvAsync and can read replies from the protected
 * queue.
 */
using ObriRix.IoTCore;
using ObriRix.IoTDevice.Interface;
using ObriRix.IoTDevice.Model.CAN.CanNet;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TouchSocket.Core;
using System.Buffers;

namespace ObriRix.IoTDevice
{
    public abstract class IoTDeviceCanClient : IIoTDeviceCanClient
    {
        /// <summary>
        /// Unbounded queue filled by OnCanDataReceived on the bus's receive path; a reader can
        /// block on it until a frame arrives.
        /// </summary>
        protected readonly BlockingCollection<ICanFrame> _frameCache;

        protected IIoTDeviceCanBus _canBus;
        
        public int ModuleId { get; private set; }

        public int TimeoutMilliseconds { get; private set; }
        public IoTDeviceCanClient(byte moduleId, int timeoutMilliseconds = 10000)
        {
            this.ModuleId = moduleId;
            this.TimeoutMilliseconds = timeoutMilliseconds;
            this._frameCache = new BlockingCollection<ICanFrame>();
        }

        public IoTDeviceCanClient(byte moduleId, IIoTDeviceCanBus canBus, int timeoutMilliseconds = 10000)
        {
            this.ModuleId = moduleId;
            this.TimeoutMilliseconds = timeoutMilliseconds;
            this._frameCache = new BlockingCollection<ICanFrame>();

            // The constructor throws when the bus refuses the subscription, for example because
            // another client already holds this ModuleId.
            IoTResult result = RegisterBus(canBus);
            if (!result.IsSucceed)
                throw new Exception(result.Message);
        }

        public IoTResult RegisterBus(IIoTDeviceCanBus canBus)
        {
            IoTResult result = canBus.Subscribe(this);
            // On failure _canBus keeps its previous value, so a refused registration leaves any
            // earlier bus in place.
            if (result.IsSucceed)
                this._canBus = canBus;

            return result;
        }

        public virtual Task OnCanDataReceived(ICanFrame frame)
        {
            this._frameCache.TryAdd(frame);
            return Task.CompletedTask;
        }
        protected virtual void ClearBuffer()
        {
            // The queue is drained by repeated TryTake; frames added while the loop runs may also
            // be removed.
            while (_frameCache.Count > 0)
                this._frameCache.TryTake(out _);
        }

        public abstract Task<IoTResult> SendAndRecvAsync(CanRequest canRequest, CancellationToken? token = default);



        /// <summary>
        /// The bus calls this for every decoded frame, and a true result delivers that frame to
        /// this client.
        /// </summary>
        public abstract bool CanIdResolver(ICanFrame frame);



        public void Dispose()
        {
            this._frameCache.Dispose();
        }
    }
}
