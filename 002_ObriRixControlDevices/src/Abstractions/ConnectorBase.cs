/*
 * Base for devices reached over a connection. It tracks a ConnectionState and logs and raises
 * ConnectChanged only when that state changes, while subclasses do the checking and reconnecting.
 * The generic variant forwards both operations to its ConnectorAdapter and reports Disconnected
 * while no adapter is set.
 */
using System;
using System.Threading.Tasks;
using ObriRix.Connections;
using ObriRix.Connections.Adapters;
using ObriRix.Contract;
using ObriRix.Contract.Abstractions;

namespace ObriRix.ControlDevices.Abstractions
{
    public abstract class ConnectorBase : DeviceBase, IConnection
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMilliseconds(2000);

        public abstract Task<ConnectionState> CheckConnected();

        public abstract Task<ConnectionState> ReconnectAsync();

        public virtual bool IsConnected => ConnectionState == ConnectionState.Connected;

        /// <summary>
        /// Starts as Connected, so IsConnected is true before any check has run.
        /// </summary>
        ConnectionState _connectionState = ConnectionState.Connected;

        public virtual ConnectionState ConnectionState
        {
            get => _connectionState;
            // Writes go through OnConnectChanged, so assigning the current state again neither
            // logs nor raises the event.
            set
            {
                OnConnectChanged(value);
            }
        }

        public virtual event EventHandler<ConnectionState> ConnectChanged;

        protected void OnConnectChanged(ConnectionState state)
        {
            if (_connectionState == state) return;
            _connectionState = state;

            Logger.LogInformation($"{Name}连接状态:{state}");
            this.ConnectChanged?.Invoke(this, state);
        }

        public virtual void Dispose()
        {
        }
    }

    public abstract class ConnectorBase<TConnectorAdapter> : ConnectorBase
        where TConnectorAdapter : ConnectorAdapter
    {
        public TConnectorAdapter ConnectorAdapter { get; protected set; }

        public override async Task<ConnectionState> CheckConnected()
        {
            // A missing adapter yields Disconnected without writing ConnectionState.
            if (ConnectorAdapter is null) return ConnectionState.Disconnected;

            return await ConnectorAdapter.CheckConnectedAsync();
        }

        public override async Task<ConnectionState> ReconnectAsync()
        {
            if (ConnectorAdapter is null) return ConnectionState.Disconnected;

            return await ConnectorAdapter.ReconnectAsync();
        }
    }
}
