/*
 * Reads raw RP1210 J1939 messages to find the modules on the bus. ParseMessage takes the
 * timestamp, PGN and source address from fixed byte positions. It extends the 32-bit device
 * timestamp across rollovers and scales it by the selected vendor's weight. It then either adds a
 * new Ecu to the module service or refreshes the known module's timestamp. Address-claim messages
 * also build an Ecu carrying the 64-bit NAME, and the seen addresses and rollover state reset when
 * the connection service reports Disconnected.
 */
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using Dorvodor.Rp1210Api;

using GalaSoft.MvvmLight.Threading;

using System;
using System.Collections.Generic;
using System.Linq;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class J1939ParsingService : IJ1939ParsingService
    {
        #region Fields
        readonly IRp1210Service rp1210Service;
        readonly IConnectionService connectionService;
        readonly IModuleService moduleService;

        /// <summary>
        /// Together, the last raw 32-bit timestamp and the count of rollovers seen keep the
        /// extended timestamp increasing across wraps.
        /// </summary>
        ulong LastMessageTimeStamp;
        ulong TimeStampRolloverCounter;
        #endregion

        #region Properties

        public ulong CurrentMessageTimeStampInMs { get; set; }

        public List<byte> SourceAddressesFound { get; set; }
        #endregion

        #region Constructors

        public J1939ParsingService(IRp1210Service rp1210Service, IConnectionService connectionService, IModuleService moduleService)
        {
            this.rp1210Service = rp1210Service;

            this.connectionService = connectionService;

            this.moduleService = moduleService;

            // register ModuleService events
            this.moduleService.ModuleStatsCleared += ModuleService_ModuleStatsCleared;

            this.connectionService.ConnectionTypeChanged += ConnectionService_ConnectionTypeChanged;
            LastMessageTimeStamp = 0;
            TimeStampRolloverCounter = 0;
            SourceAddressesFound = new List<byte>();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Byte layout: 0 to 3 hold a big-endian timestamp, 4 to 6 a little-endian PGN, and 8 the
        /// source address. Example: bytes 4 to 6 of 00 EE 00 give PGN 0xEE00. Returns false on
        /// every path.
        /// </summary>
        public bool ParseMessage(List<byte> message)
        {
            if (message.Count < 8) // Bad Message... Throw away!
            {
                return false;
            }

            uint pgn = ((uint)message[4]) |
                       ((uint)message[5] << 8) |
                       ((uint)message[6] << 16);

            byte sourceAddress = message[8];

            // 0xFE is the J1939 null address, and messages from it are dropped.
            if (sourceAddress == 0xFE)
            {
                return false;
            }


            this.CurrentMessageTimeStampInMs = GetCurrentMessageTimestampInMs(message);
            moduleService.UpdateTimeStamp(CurrentMessageTimeStampInMs);

            // A claim adds its address to the list first, so the check below finds it and only
            // refreshes the module time. ParseClaimAddress supplies the module together with its
            // NAME.
            if (pgn == 0xEE00) // Address Claimed
            {
                if (!SourceAddressesFound.Contains(sourceAddress))
                {
                    SourceAddressesFound.Add(sourceAddress);
                }
                ParseClaimAddress(message, CurrentMessageTimeStampInMs);
            }

            // Any other message from an unseen address creates a module without a NAME.
            if (!SourceAddressesFound.Contains(sourceAddress))
            {
                //Found a new source address, add to our source addresses found, and add a new ecu
                CreateAndStoreNewEcu(sourceAddress, CurrentMessageTimeStampInMs);
            }
            else
            {
                moduleService.UpdateModuleTimeStamp(CurrentMessageTimeStampInMs, sourceAddress, rp1210Service.ConnectedChannel);
            }

            return false;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Records the address, then queues AddModule on the UI dispatcher, so the module may be
        /// added after this method returns. The Ecu gets a 1000 ms timeout and the vendor's
        /// timestamp weight.
        /// </summary>
        private void CreateAndStoreNewEcu(byte sourceAddress, ulong messageTimeStampInMs)
        {
            SourceAddressesFound.Add(sourceAddress);

            var dtNewECU = new Ecu
            {
                VendorTimestampWeight = this.connectionService.SelectedVendor.TimestampWeight,
                SourceAddress = sourceAddress,
                Channel = rp1210Service.ConnectedChannel,
                ModuleDescription = SourceAddressDescriptions.SourceAddresses.GetDescription(sourceAddress),
                CurrentMessageTimeStampInMs = messageTimeStampInMs,
                MaxMessageTimeoutLengthInMs = 1000
            };

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                moduleService.AddModule(dtNewECU);
            });
        }

        /// <summary>
        /// Example: a previous raw 0xFFFFFFF0 followed by 0x00000010 counts one rollover, giving
        /// 0x100000010. The result is multiplied by TimestampWeight / 1000, so a weight of 1000
        /// leaves it unchanged and a weight of 1 divides it by 1000.
        /// </summary>
        private ulong GetCurrentMessageTimestampInMs(List<byte> message)
        {
            ulong timeStamp = (ulong)message[3] |
                                (ulong)message[2] << 8 |
                                (ulong)message[1] << 16 |
                                (ulong)message[0] << 24;

            if (LastMessageTimeStamp > timeStamp)
            {
                LastMessageTimeStamp = timeStamp; //rolling over
                TimeStampRolloverCounter++;
            }
            else
            {
                LastMessageTimeStamp = timeStamp;
            }

            timeStamp = timeStamp | (0x100000000 * TimeStampRolloverCounter);

            //from vendors
            double MessageTimestampWeight = ((double)this.connectionService.SelectedVendor.TimestampWeight / 1000);
            return (ulong)(timeStamp * MessageTimestampWeight);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// The next connection starts with no known addresses and a fresh rollover count.
        /// </summary>
        private void ConnectionService_ConnectionTypeChanged(object sender, ConnectionTypeEventArgs e)
        {
            if (e.ConnectionType == ConnectionType.Disconnected)
            {
                LastMessageTimeStamp = 0;
                TimeStampRolloverCounter = 0;
                SourceAddressesFound.Clear();
            }
        }

        private void ModuleService_ModuleStatsCleared(object sender, ModulesUpdatedEventArgs e)
        {
        }

        /// <summary>
        /// The NAME is the 8 bytes starting at index 10, past the source address and the byte after
        /// it, so a claim needs at least 18 bytes. The baud rate is also refreshed on each claim.
        /// </summary>
        private bool ParseClaimAddress(List<byte> message, ulong messageTimeStampInMs)
        {
            byte tempSourceAddress = message[8];
            List<byte> tempHoldName = message.GetRange((8 + 1) + 1, 8);

            ulong nameRawData = GetNameValue(tempHoldName.ToArray());

            var dtNewECU = new Ecu
            {
                VendorTimestampWeight = this.connectionService.SelectedVendor.TimestampWeight,
                SourceAddress = tempSourceAddress,
                Channel = rp1210Service.ConnectedChannel,
                ModuleDescription = SourceAddressDescriptions.SourceAddresses.GetDescription(tempSourceAddress),
                NAME = new CanBusName
                {
                    RawData = nameRawData
                },

                ClaimAddressFirstTimestampInMs = messageTimeStampInMs,
                CurrentMessageTimeStampInMs = messageTimeStampInMs,
                ClaimAddressCurrentMessageTimestampInMs = messageTimeStampInMs,

                MaxMessageTimeoutLengthInMs = 1000,
                ClaimAddressUpdated = true
            };

            connectionService.UpdateBaudRate();

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                moduleService.AddModule(dtNewECU);
            });

            return true;
        }

        /// <summary>
        /// Assembles the bytes little-endian: byte i fills bits 8i to 8i+7, e.g. {0x01, 0x02} gives
        /// 0x0201.
        /// </summary>
        ulong GetNameValue(byte[] data)
        {
            ulong retVal = 0;
            for (byte i = 0; i < data.Length; i++)
            {
                retVal |= (ulong)data[i] << (8 * i);
            }

            return retVal;
        }

        #endregion
    }
}
