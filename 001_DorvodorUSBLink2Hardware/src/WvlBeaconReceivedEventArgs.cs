/*
 * Carries the values decoded from one device beacon to event handlers as a read-only object that
 * is filled once by its constructor. No member changes these values afterward.
 */
using System;

namespace Dorvodor.USBLink2.Hardware
{
    public class WvlBeaconReceivedEventArgs : EventArgs
    {
        #region Constructors and Destructors

        /// <summary>
        /// Stores each argument exactly as given, with no validation, so null or empty strings pass
        /// straight through to the properties.
        /// </summary>
        public WvlBeaconReceivedEventArgs(string ipAddress, string serialNumber, string name, string tattleTale, WvlServerMode serverMode, bool isUsbl3)
        {
            this.ipAddress = ipAddress;
            this.serialNumber = serialNumber;
            this.name = name;
            this.tattleTale = tattleTale;
            this.serverMode = serverMode;
            this.is_usblink3 = isUsbl3;
        }

        #endregion Constructors and Destructors

        #region Fields

        /// <summary>
        /// These fields are assigned only in the constructor.
        /// </summary>
        private string ipAddress;
        private string serialNumber;
        private string name;
        private string tattleTale;
        private WvlServerMode serverMode;
        private bool is_usblink3;

        #endregion Fields

        #region Properties

        public string IPAddress
        {
            get
            {
                return ipAddress;
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public string TattleTale
        {
            get
            {
                return tattleTale;
            }
        }

        public WvlServerMode ServerMode
        {
            get
            {
                return serverMode;
            }
        }

        /// <summary>
        /// The UDP listener passes true here only when the beacon's sixth field converts to
        /// protocol version 2; a missing or non-numeric field gives false.
        /// </summary>
        public bool IsUsblink3
        {
            get
            {
                return is_usblink3;
            }

        }
        #endregion Properties
    }
}
