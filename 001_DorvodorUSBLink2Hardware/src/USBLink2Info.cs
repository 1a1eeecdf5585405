using System;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// A structure containing USB-Link2 information
	/// </summary>
	public class USBLink2Info
	{
		#region Member Variables
		private string		name;
		private string		serialNumber;
		private string		firmwareVersion;
		private string		ipAddress;
		/// <summary>
		/// The Micro-AP fields start empty and stay empty unless set.
		/// </summary>
		private string		ipAddressMicroAP;		//V1.3 Remote Connect WiFi
		private string		btName;
		private string		macAddress;
		private string		btMacAddress;
		private string		ssid;
		private string		nameMicroAP;			//V1.3 Remote Connect WiFi
		private string		networkKey;
		/// <summary>
		/// networkKeyIndex and isDefault are not set in the constructor and start at 0 and false.
		/// </summary>
		private short		networkKeyIndex;
		private string		subnetMask;
		private string		defaultGateway;
		/// <summary>
		/// cableID is also not set in the constructor and starts as null, unlike the other string
		/// fields, which start empty.
		/// </summary>
		private string		cableID;
		private string		tattleTale;
		private string		nodeWarrantyStart;
		private bool		dhcpEnabled;
		private bool		discoveryEnabled;
		private bool		isDefault;
		private Usblink2DeviceType	deviceType;
		private Usblink2ConnectionType	connectionType;
		private WvlServerMode	serverMode;
		private OperatingMode	operatingMode;
		private Security		networkAuthentication;
		private DateTime	lastSeen;
		/// <summary>
		/// An instance can hold a USB-Link2 device and a USB-Link3 device at once; IsUsblink3 is a
		/// separate flag and does not follow either of them.
		/// </summary>
		private UsbDevice usbDevice = null;
		private UsbDevice usbl3Device = null;
		private bool connectionTypeChanged;
		private WirelessMode wirelessMode;
		private Frequency frequency;
		private bool is_usblink3;
		#endregion

		#region Default Constructor

		/// <summary>
		/// Creates an instance of the USB-Link2 information structre
		/// </summary>
		public USBLink2Info()
		{
			this.name = String.Empty;
			this.serialNumber = String.Empty;
			this.ipAddress = String.Empty;
			this.tattleTale = String.Empty;
			this.serverMode = WvlServerMode.None;
			this.firmwareVersion = String.Empty;
			this.deviceType = Usblink2DeviceType.USB_Only;
			// A new instance reports Wireless here while DeviceType is USB_Only; callers must set
			// the two so that they agree.
			this.connectionType = Usblink2ConnectionType.Wireless;
			// Records when the object was created, in local time, until a caller updates it.
			this.lastSeen = DateTime.Now;
			this.btName = String.Empty;
			this.macAddress = String.Empty;
			this.btMacAddress = String.Empty;
			this.connectionTypeChanged = false;
			this.nodeWarrantyStart = String.Empty;
			this.ssid = String.Empty;
			this.operatingMode = OperatingMode.Infrastructure;
			this.networkAuthentication = Dorvodor.USBLink2.Hardware.Security.Disabled;
			this.networkKey = String.Empty;
			this.nameMicroAP = String.Empty;
			this.ipAddressMicroAP = String.Empty;
			this.wirelessMode = WirelessMode.WirelessModeUnknown;
			this.frequency = Frequency.Automatic;
			this.subnetMask = String.Empty;
			this.defaultGateway = String.Empty;
			this.discoveryEnabled = true;
			this.is_usblink3 = false;
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Creates an instance of USB-Link2 information (with only the basic info)
		/// </summary>
		/// <param name="ipAddress">The IP address of the USB-Link2</param>
		/// <param name="serialNumber">The 7-character serial number (located on the box)</param>
		/// <param name="name">The name of the USB-Link2 (socket)</param>
		/// <param name="tattleTale">The string containing system information</param>
		/// <param name="serverMode">The current mode of the server</param>
		/// <param name="usbl3">Whether the device is a USB-Link3</param>
		public USBLink2Info(string ipAddress, string serialNumber, string name, string tattleTale, WvlServerMode serverMode, bool usbl3)
			: this()
		{
			this.ipAddress = ipAddress;
			this.serialNumber = serialNumber;
			this.name = name;
			this.tattleTale = tattleTale;
			this.serverMode = serverMode;
			this.is_usblink3 = usbl3;
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the firmware version of the USB-Link2
		/// </summary>
		public string FirmwareVersion
		{
			get { return this.firmwareVersion; }
			set { this.firmwareVersion = value; }
		}

		/// <summary>
		/// Gets or sets the hardware type of the USB-Link2
		/// USBLink2_USB, WS, J1708, CAN
		/// </summary>
		public Usblink2DeviceType DeviceType
		{
			get { return this.deviceType; }
			set { this.deviceType = value; }
		}

		/// <summary>
		/// Gets or sets the connection methode for the USB-Link2
		/// USB only or Wireless
		/// </summary>
		public Usblink2ConnectionType ConnectionType
		{
			get { return this.connectionType; }
			set { this.connectionType = value; }
		}

		/// <summary>
		/// Gets or sets if the connection type has been changed - used when changing from USB to Wireless
		/// </summary>
		public bool ConnectionTypeChanged
		{
			get { return this.connectionTypeChanged; }
			set { this.connectionTypeChanged = value; }
		}

        /// <summary>
        /// Gets or sets the wireless mode of the USB-Link2
        /// 802.*
        /// </summary>
        public WirelessMode WirelessMode
        {
            get { return this.wirelessMode; }
            set { this.wirelessMode = value; }
        }

		/// <summary>
		/// Gets or sets the server mode
		/// </summary>
		public WvlServerMode ServerMode
		{
			get { return this.serverMode; }
			set { this.serverMode = value; }
		}

		/// <summary>
		/// Gets or sets the name of the USB-Link2 (seen as the 'Socket Name')
		/// </summary>
		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		/// <summary>
		/// Gets or sets the Bluetooth friendly name of the USB-Link2 (seen as the 'Socket Name')
		/// </summary>
		public string BluetoothName
		{
			get { return this.btName; }
			set { this.btName = value; }
		}

		/// <summary>
		/// Gets or sets whether the USBLink2 is the default device
		/// </summary>
		public bool IsDefault
		{
			get { return this.isDefault; }
			set { this.isDefault = value; }
		}

		/// <summary>
		/// Gets or sets the serial number of the USB-Link2
		/// </summary>
		public string SerialNumber
		{
			get { return this.serialNumber; }
			set { this.serialNumber = value; }
		}

		/// <summary>
		/// Gets or sets the last date/time the USB-Link2 was seen
		/// </summary>
		public DateTime LastSeen
		{
			get { return this.lastSeen; }
			set { this.lastSeen = value; }
		}
		#endregion

		#region Wireless Network

		/// <summary>
		/// Gets or sets the SSID of the USB-Link2
		/// </summary>
		public string Ssid
		{
			get { return this.ssid; }
			set { this.ssid = value; }
		}

		/// <summary>
		/// Gets or sets the "Micro-AP" ssid
		/// V1.3
		/// </summary>
		public string NameMicroAP
		{
			get { return this.nameMicroAP; }
			set { this.nameMicroAP = value; }
		}

		/// <summary>
		/// Gets or sets the operating mode of the USB-Link2
		/// Infrastructure or Ad-Hoc
		/// </summary>
		public OperatingMode OperatingMode
		{
			get { return this.operatingMode; }
			set { this.operatingMode = value; }
		}

		/// <summary>
		/// Gets or sets the frequency of the USB-Link2
		/// Automatic or 2.4GHz
		/// </summary>
		public Frequency Frequency
		{
			get { return this.frequency; }
			set { this.frequency = value; }
		}


		/// <summary>
		/// Gets or sets the network authentication type of the USB-Link2
		/// Disabled, WEP, or WPA-PSK
		/// </summary>
		public Security NetworkAuthentication
		{
			get { return this.networkAuthentication; }
			set { this.networkAuthentication = value; }
		}

		/// <summary>
		/// Gets or sets the WEP network key of the USB-Link2
		/// </summary>
		public string NetworkKey
		{
			get { return this.networkKey; }
			set { this.networkKey = value; }
		}

		/// <summary>
		/// Gets or sets the network key index of the USB-Link2 (0-3)
		/// </summary>
		public short NetworkKeyIndex
		{
			// No range check is done; values outside 0 to 3 are stored as given.
			get { return this.networkKeyIndex; }
			set { this.networkKeyIndex = value; }
		}

		/// <summary>
		/// Gets or sets the IP Address of the USB-Link2
		/// </summary>
		public string IPAddress
		{
			get { return this.ipAddress; }
			set { this.ipAddress = value; }
		}

		/// <summary>
		/// Gets or sets the "Micro-AP" ip Address of the WiFi interface
		/// V1.3
		/// </summary>
		public string IPAddressMicroAP
		{
			get { return this.ipAddressMicroAP; }
			set { this.ipAddressMicroAP = value; }
		}

		/// <summary>
		/// Gets or sets the WiFi MAC Address of the USB-Link2
		/// </summary>
		public string MacAddress
		{
			get { return this.macAddress; }
			set { this.macAddress = value; }
		}

		/// <summary>
		/// Gets or sets the Bluetooth MAC Address of the USB-Link2
		/// </summary>
		public string BTMacAddress
		{
			get { return this.btMacAddress; }
			set { this.btMacAddress = value; }
		}

		#endregion

		/// <summary>
		/// Gets or sets the Subnet mask of the USB-Link2
		/// </summary>
		public string SubnetMask
		{
			get { return this.subnetMask; }
			set { this.subnetMask = value; }
		}

		/// <summary>
		/// Gets or sets the gateway address of the USB-Link2
		/// </summary>
		public string DefaultGateway
		{
			get { return this.defaultGateway; }
			set { this.defaultGateway = value; }
		}

		#region Protocol

		/// <summary>
		/// Gets or sets whether DHCP is enabled
		/// Enabled or Disabled
		/// </summary>
		public bool DhcpEnabled
		{
			get { return this.dhcpEnabled; }
			set { this.dhcpEnabled = value; }
		}

		/// <summary>
		/// Gets or sets whether Discovery is enabled
		/// Enabled or Disabled
		/// </summary>
		public bool DiscoveryEnabled
		{
			get { return this.discoveryEnabled; }
			set { this.discoveryEnabled = value; }
		}

		/// <summary>
		/// Gets or sets the cable id to associate with this USB-Link2
		/// </summary>
		public string CableID
		{
			get { return this.cableID; }
			set { this.cableID = value; }
		}
		#endregion

        #region Vehicle Protocols

        #region Not presented to the UI
        /// <summary>
        /// Gets or sets the vehicle warranty information
        /// </summary>
        public string NodeWarrantyStart
        {
            get { return this.nodeWarrantyStart; }
            set { this.nodeWarrantyStart = value; }
        }

        /// <summary>
        /// Gets or sets the System information
        /// </summary>
        public string TattleTale
        {
            get { return this.tattleTale; }
            set { this.tattleTale = value; }
        }
        #endregion

        public UsbDevice UsbDevice
        {
            get { return this.usbDevice; }
            set { this.usbDevice = value; }
        }

		// USB-Link3
		public UsbDevice Usbl3Device
		{
			get { return this.usbl3Device; }
			set { this.usbl3Device = value; }
		}

		public bool IsUsblink3
        {
            get { return this.is_usblink3; }
            set { this.is_usblink3 = value; }
        }
        #endregion

        /// <summary>
        /// Generates a string representation of this USB-Link2 object
        /// </summary>
        /// <returns>The string representation of this USB-Link2 object</returns>
        public override string ToString()
		{
			// Only the connection type, serial number and name appear; the network key and
			// addresses are left out.
			return "USBLink2Info: {ConnectionType: " + this.connectionType.ToString() + ", SerialNumber: " + this.serialNumber + ", Name: " + this.name + "}";
		}
	}
}
