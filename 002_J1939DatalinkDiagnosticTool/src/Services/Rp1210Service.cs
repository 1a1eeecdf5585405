/*
 * Wraps an RP1210 adapter driver, loaded through the Implementation class from a vendor DLL, for
 * connecting to the vehicle network and exchanging messages. Connect loads one Implementation on
 * first use, keeps it for later calls and tracks each client ID it hands out. Disconnect drops
 * that Implementation once the last client is gone. The send, read and bus-statistics calls run
 * through the shared Implementation and pass negative return codes to CheckReturnCode, which can
 * mark the service disconnected and raise ConnectVehicleStateChanged. GetCableId and GetVciStatus
 * open a short-lived Implementation of their own instead.
 */
namespace J1939DatalinkDiagnosticTool.Services
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Entities;
    using Dorvodor.Rp1210Api;
    using Dorvodor.Rp1210Api.Ioctl;

    internal class Rp1210Service : IRp1210Service
    {
        #region Fields
        /// <summary>
        /// Client IDs from successful Connect calls; when this list empties, the shared
        /// Implementation is released.
        /// </summary>
        private List<short> connections;
        /// <summary>
        /// A single instance that each GetCableId call resets and refills, so every caller receives
        /// the same object.
        /// </summary>
        public CableIdentification cableIdentification;
        #endregion

        #region Constructors
        public Rp1210Service()
        {
            this.connections = new List<short>();
            this.cableIdentification = new CableIdentification();
        }
        #endregion

        #region Events
        public event ConnectVehicleEventHandler ConnectVehicleStateChanged;
        #endregion

        #region Properties
        // Only support one RP1210 implementation at a time, store it in the service for use everywhere else
        public Implementation Implementation { get; private set; }
        public uint ConnectedChannel { get; private set; }
        public bool IsConnected { get; private set; }
        public string LastError { get; private set; }
        public IDeviceInfo SelectedDevice { get; private set; }
        #endregion

        #region Methods
        public IVendorInfo[] ReadAllVendorInfo()
        {
            return VendorInfo.ReadAllVendorInfo();
        }

        /// <summary>
        /// Returns the reset identification when either argument is null or the client connection
        /// fails, and leaves the reset values in place when GetConfigs fails. The four config items
        /// are read in one call and copied in order. The using block disposes the temporary
        /// Implementation on every return path.
        /// </summary>
        public CableIdentification GetCableId(IVendorInfo vendorInfo, IDeviceInfo deviceInfo)
        {
            this.cableIdentification.Reset();
            if (vendorInfo == null || deviceInfo == null)
            {
                return this.cableIdentification;
            }

            using (Implementation implementation = new Implementation(vendorInfo.DllFilename))
            {
                IntPtr hWndReserved = new IntPtr(0);
                short clientId = implementation.ClientConnect(hWndReserved, deviceInfo.ConnectID, "NULL", 0, 0, 0);
                // RP1210 ClientConnect returns client IDs 0 to 127 on success and error codes from
                // 128 up, so any value of 128 or more is turned into a message stored in
                // LastError.
                if (clientId >= 128)
                {
                    StringBuilder errorString = new StringBuilder(255);
                    _ = implementation.GetErrorMsg(clientId, errorString);
                    this.LastError = errorString.ToString();
                    return this.cableIdentification;
                }

                ConfigItem[] configItems = new ConfigItem[4];
                configItems[0].Parameter = 0x010000;
                configItems[1].Parameter = 0x010001;
                configItems[2].Parameter = 0x010002;
                configItems[3].Parameter = 0x010003;

                short retVal = implementation.GetConfigs(clientId, configItems);
                if (retVal == 0)
                {
                    this.cableIdentification.StructId = (ushort)configItems[0].Value;
                    this.cableIdentification.ModelNumber = configItems[1].Value;
                    this.cableIdentification.ProgramDate = configItems[2].Value;
                    this.cableIdentification.Checksum = configItems[3].Value;
                }

                implementation.ClientDisconnect(clientId);
            }

            return this.cableIdentification;
        }

        /// <summary>
        /// Opens its own CAN connection with automatic baud detection and returns true exactly when
        /// GetHardwareStatus returns 0. A failed connection stores the message in LastError and
        /// returns false.
        /// </summary>
        public bool GetVciStatus(IVendorInfo vendorInfo, IDeviceInfo deviceInfo)
        {
            using (Implementation implementation = new Implementation(vendorInfo.DllFilename))
            {
                IntPtr hWndReserved = new IntPtr(0);
                short clientId = implementation.ClientConnect(hWndReserved, deviceInfo.ConnectID, "CAN:Baud=Auto", 0, 0, 0);
                if (clientId >= 128)
                {
                    StringBuilder errorString = new StringBuilder(255);
                    _ = implementation.GetErrorMsg(clientId, errorString);
                    this.LastError = errorString.ToString();
                    return false;
                }

                short clientChannelNumber = 0;
                byte[] hardwareStatusInfo = new byte[18];
                short retVal = implementation.GetHardwareStatus(clientId, hardwareStatusInfo, clientChannelNumber);
                implementation.ClientDisconnect(clientId);

                return retVal == 0;
            }
        }

        /// <summary>
        /// Uses the shared Implementation, so Connect must have been called first. Returns -1 when
        /// the command fails or the first buffer byte is zero, and 0 otherwise.
        /// </summary>
        public int GetVbatt(short clientId)
        {
            byte[] fpCommandBuffer = new byte[17];
            fpCommandBuffer[0] = 0x4;
            fpCommandBuffer[1] = 0x3;
            short retVal = this.Implementation.SendCommand(14, clientId, fpCommandBuffer);
            if (retVal != 0 || fpCommandBuffer[0] == 0)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Reads the rate as ASCII text, strips NUL padding and converts it to kilo units, so a
        /// reply of "250000" gives "250K". If the text does not parse, baudRateVal stays 0 and the
        /// result is "0K". A failed command gives an empty string.
        /// </summary>
        public string GetBaudRate(short clientId)
        {
            byte[] fpCommandBuffer = new byte[17];
            short retVal = this.Implementation.SendCommand(45, clientId, fpCommandBuffer);
            if (retVal != 0 || fpCommandBuffer[0] == 0)
            {
                return string.Empty;
            }

            string buffer = Encoding.ASCII.GetString(fpCommandBuffer).Trim(default(char));
            if (double.TryParse(buffer, out double baudRateVal))
            {
                baudRateVal /= 1000.0;
            }

            return $"{baudRateVal}K";
        }

        /// <summary>
        /// The Implementation is loaded only on the first connection, so later calls reuse that
        /// vendor DLL whatever vendorInfo they pass. An ID of 127 or less counts as success and
        /// updates the connection state; an error code is returned unchanged and leaves that state
        /// as it was.
        /// </summary>
        public short Connect(IVendorInfo vendorInfo, IDeviceInfo deviceInfo, uint channel)
        {
            if (this.Implementation == null)
            {
                this.Implementation = new Implementation(vendorInfo.DllFilename);
            }

            IntPtr hWndReserved = new IntPtr(0);
            short clientId = this.Implementation.ClientConnect(hWndReserved, deviceInfo.ConnectID, $"J1939:Baud=Auto,Channel={channel}", 0, 0, 0);

            if (clientId <= 127)
            {
                this.connections.Add(clientId);

                this.IsConnected = true;
                this.ConnectedChannel = channel;
                this.SelectedDevice = deviceInfo;
            }

            return clientId;
        }

        /// <summary>
        /// Always returns 0. Removing the last tracked client clears IsConnected and
        /// ConnectedChannel and drops the Implementation, so the next Connect loads the DLL again.
        /// SelectedDevice is kept.
        /// </summary>
        public short Disconnect(short clientId)
        {
            this.Implementation.ClientDisconnect(clientId);
            this.connections.Remove(clientId);

            if (this.connections.Count == 0)
            {
                this.IsConnected = false;
                this.ConnectedChannel = 0;

                this.Implementation = null;
            }

            return 0;
        }

        public short SendCommand(short clientId, short commandNumber, List<byte> commandData)
        {
            short returnCode = this.Implementation.SendCommand(commandNumber, clientId, commandData.ToArray());

            this.CheckReturnCode(returnCode);

            return returnCode;
        }

        public short SendMessage(short clientId, List<byte> message)
        {
            short returnCode = this.Implementation.SendMessage(clientId, message.ToArray(), 0, 1);
            this.CheckReturnCode(returnCode);
            return returnCode;
        }

        /// <summary>
        /// Performs a non-blocking read into a 255-byte buffer. A return of zero means no message
        /// and gives null without any error handling. A negative code goes through CheckReturnCode
        /// and also gives null. A return of 12 gives the first 12 bytes.
        /// </summary>
        public List<byte> ReadMessages(short clientId)
        {
            byte[] message = new byte[255];

            short fBlockingType = 0;
            short returnCode = this.Implementation.ReadMessage(clientId, ref message, fBlockingType);

            if (returnCode <= 0)
            {
                if (returnCode < 0)
                {
                    this.CheckReturnCode(returnCode);
                }

                return null;
            }

            // The return code is the received length.
            return new List<byte>(message).GetRange(0, returnCode);
        }

        /// <summary>
        /// Positive non-zero results are returned without being checked; only negative ones reach
        /// CheckReturnCode.
        /// </summary>
        public short GetBusStats(short clientId, ConfigItem[] configItems)
        {
            short retVal = this.Implementation.GetBusStats(clientId, configItems);
            if (retVal != 0)
            {
                if (retVal < 0)
                {
                    this.CheckReturnCode(retVal);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Handles return codes the same way as GetBusStats.
        /// </summary>
        public short ClearBusStats(short clientId, ConfigItem[] configItems)
        {
            short retVal = this.Implementation.ClearBusStats(clientId, configItems);
            if (retVal != 0)
            {
                if (retVal < 0)
                {
                    this.CheckReturnCode(retVal);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Codes arrive negated, so the sign is flipped before matching; for example, -142 becomes
        /// 142. Only the listed codes mark the service disconnected. The Failure notification fires
        /// only while IsConnected is true, so repeated errors after the drop raise it once. All
        /// other codes are ignored.
        /// </summary>
        private void CheckReturnCode(short retCode)
        {
            if (retCode >= 0)
            {
                return;
            }

            retCode *= -1;
            switch (retCode)
            {
                case 128: // ERR_INVALID_HARDWARE_ID (128)
                case 134: // ERR_BUFFER_EMPTY (134)
                case 142: // ERR_HARDWARE_NOT_RESPONDING (142)
                case 453: // ERR_DEVICE_STATUS_UNKNOWN
                case 275: // ERR_DEVICE_IN_USE (275)
                    if (this.IsConnected)
                    {
                        // Notify of the connection failure
                        this.ConnectVehicleStateChanged?.Invoke(this, new ConnectVehicleEventArgs(ConnectVehicleState.Failure));
                    }

                    this.IsConnected = false;

                    break;
            }
        }
        #endregion
    }

    /// <summary>
    /// TimeStampString is computed from TimeStampInMs on each read, so it follows later changes to
    /// that property.
    /// </summary>
    public class TimeStampUpdatedEventArgs
    {
        public TimeStampUpdatedEventArgs(ulong currentMessageTimeStampInMs)
        {
            this.TimeStampInMs = currentMessageTimeStampInMs;
        }

        public ulong TimeStampInMs { get; set; }

        public string TimeStampString => TimeStampFormatting.FormatMessageTimeStamp(this.TimeStampInMs);
    }
}
