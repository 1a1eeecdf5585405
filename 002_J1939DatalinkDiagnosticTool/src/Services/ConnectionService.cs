/*
 * Drives the RP1210 device connection through the ConnectionType state. BeginConnect moves
 * Disconnected to Connecting and finishes on a pool thread, and BeginDisconnect moves Connected to
 * Disconnecting and then back to Disconnected. Every change of state raises ConnectionTypeChanged
 * with the client id. Reaching Connected also creates a new session id and starts the bus
 * statistics thread, so the client id must already be stored. Playback notifications from the
 * messenger and a vehicle connection failure from the RP1210 service can also change the state.
 */
using System;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using Dorvodor.Rp1210Api;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class ConnectionService : IConnectionService
    {
        #region Fields

        readonly IRp1210Service rp1210Service;
        readonly IBusStatisticsService busStatisticsService;

        /// <summary>
        /// Client id returned by IRp1210Service.Connect and used for the statistics thread, the
        /// baud rate and Disconnect.
        /// </summary>
        short clientId;

        ConnectionType connectionType;

        #endregion

        #region Properties

        public string ConnectionBaudRate { get; private set; }
        public ConnectVehicleState ConnectVehicleState { get; private set; }

        public IVendorInfo SelectedVendor { get; set; }
        public IDeviceInfo SelectedDevice { get; set; }
        public uint SelectedChannel { get; set; }

        #endregion

        #region Constructors

        public ConnectionService(IRp1210Service rp1210Service, IBusStatisticsService busStatisticsService)
        {
            this.rp1210Service = rp1210Service;
            this.busStatisticsService = busStatisticsService;

            this.connectionType = ConnectionType.Disconnected;

            this.rp1210Service.ConnectVehicleStateChanged += OnConnectVehicleStateChanged;

            Messenger.Default.Register<NotificationMessage>(this, HandleNotificationMessage);
        }

        #endregion

        #region Events
        public event ConnectionTypeEventHandler ConnectionTypeChanged;
        public event ConnectionBaudRateChangedHandler ConnectionBaudRateChanged;
        public event ConnectVehicleEventHandler ConnectVehicleStateChanged;

        #endregion

        #region Setters

        public ConnectionType ConnectionType
        {
            get { return this.connectionType; }
            // Assigning the current value does nothing, so the actions below and the event run
            // once per actual change. VerifyAndCompleteConnect and ConnectComplete both set
            // Connected, and only the first starts the statistics thread.
            private set
            {
                if (this.connectionType != value)
                {
                    this.connectionType = value;

                    switch (this.connectionType)
                    {
                        case ConnectionType.Connected:
                            // Generate a new session id
                            SessionId = Guid.NewGuid();

                            this.busStatisticsService.StartStatisticsThread(this.clientId);
                            break;
                        case ConnectionType.Disconnected:
                            // Clear the current session id
                            SessionId = Guid.Empty;
                            break;
                    }

                    // Raised after the session id and statistics thread are handled, for every
                    // transition including Connecting, Disconnecting and Playback.
                    OnConnectionTypeChanged(new ConnectionTypeEventArgs() { ClientId = this.clientId, ConnectionType = value });
                }
            }
        }

        public string Rp1210Implementation { get; set; }

        public Guid SessionId { get; private set; }

        public ConnectionStatus ConnectionStatus { get; private set; }

        #endregion

        #region Events
        void OnConnectionTypeChanged(ConnectionTypeEventArgs e)
        {
            this.ConnectionTypeChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Records the RP1210 vehicle state and forwards the event to this service's subscribers,
        /// after any state change it causes.
        /// </summary>
        void OnConnectVehicleStateChanged(object sender, ConnectVehicleEventArgs e)
        {
            this.ConnectVehicleState = e.State;

            // Hack: The ConnectVehicleState doesn't seem to actually get set to Failure
            // so make sure the ConnectionType also gets moved out of Connecting state
            if (e.State == ConnectVehicleState.Failure)
            {
                this.ConnectionType = ConnectionType.Disconnected;
                this.ConnectionStatus = ConnectionStatus.VciDisconnected;
            }

            this.ConnectVehicleStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Rereads the baud rate for the stored client id and raises ConnectionBaudRateChanged
        /// every time, whether or not the rate changed.
        /// </summary>
        public void UpdateBaudRate()
        {
            ConnectionBaudRate = rp1210Service?.GetBaudRate(clientId);
            ConnectionBaudRateChanged?.Invoke(this);
        }

        /// <summary>
        /// Entering playback sets the Playback state from whatever state is current. Leaving it
        /// sets Disconnected, which clears the session id.
        /// </summary>
        void HandleNotificationMessage(NotificationMessage message)
        {
            switch (message.Notification)
            {
                case NotificationTokens.EnablePlaybackButtons:
                    {
                        this.ConnectionStatus = ConnectionStatus.Playback;
                        this.ConnectionType = ConnectionType.Playback;
                        break;
                    }
                case NotificationTokens.LeavePlaybackMode:
                    {
                        this.ConnectionStatus = ConnectionStatus.None;
                        this.ConnectionType = ConnectionType.Disconnected;
                        break;
                    }
                default:
                    break;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Acts only from Disconnected. Connecting is set before the work item is queued, so a
        /// repeated call after this one returns is ignored until the attempt ends.
        /// </summary>
        public void BeginConnect()
        {
            if (this.ConnectionType == ConnectionType.Disconnected)
            {
                this.ConnectionType = ConnectionType.Connecting;

                ThreadPool.QueueUserWorkItem(ConnectThread);
            }
        }

        public void BeginDisconnect()
        {
            if (this.ConnectionType == ConnectionType.Connected)
            {
                this.ConnectionType = ConnectionType.Disconnecting;

                ThreadPool.QueueUserWorkItem(DisconnectThread);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// An exception while connecting records a connection error, and the finally block always
        /// settles the state to Connected or Disconnected.
        /// </summary>
        private void ConnectThread(object state)
        {
            bool result = false;

            try
            {
                result = VerifyAndCompleteConnect();
            }
            catch (Exception)
            {
                ConnectionStatus = ConnectionStatus.VciConnectionError;
            }
            finally
            {
                ConnectComplete(result);
            }
        }

        private void ConnectComplete(bool result)
        {
            if (result) ConnectionType = ConnectionType.Connected;
            else ConnectionType = ConnectionType.Disconnected;
        }

        void DisconnectThread(object state)
        {
            CompleteDisconnect();
        }

        /// <summary>
        /// The cable id is read and the VCI status checked first; only when the status check
        /// succeeds does it connect and store the client id. Returning false leads ConnectComplete
        /// to set Disconnected.
        /// </summary>
        bool VerifyAndCompleteConnect()
        {
            this.rp1210Service.GetCableId(this.SelectedVendor, this.SelectedDevice);

            bool retVal = this.rp1210Service.GetVciStatus(this.SelectedVendor, this.SelectedDevice);

            if (retVal)
            {
                this.clientId = this.rp1210Service.Connect(this.SelectedVendor, this.SelectedDevice, this.SelectedChannel);

                // The baud rate and status are set before Connected is set, so listeners see the
                // new rate and no earlier error when the state changes.
                ConnectionBaudRate = rp1210Service.GetBaudRate(this.clientId);

                ConnectionStatus = ConnectionStatus.None;
                ConnectionType = ConnectionType.Connected;
            }
            else
            {
                ConnectionStatus = ConnectionStatus.VciConnectionError;
            }

            return retVal;
        }

        /// <summary>
        /// Disconnects the stored client, then sets Disconnected, which clears the session id and
        /// notifies listeners. It always returns true.
        /// </summary>
        bool CompleteDisconnect()
        {
            this.rp1210Service.Disconnect(this.clientId);

            ConnectionType = ConnectionType.Disconnected;

            return true;
        }
        #endregion
    }
}
