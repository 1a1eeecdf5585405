using System;
using System.Text;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// A configuration session with one USB-Link2/3: reads the adapter's settings one item a call,
	/// over USB (WvlCommUsb) or TCP port 1717 (WvlCommTcp), as the adapter's ConnectionType says.
	///
	/// Each call sends one request and reads one reply:
	/// - the request is one command byte (Command below); StartConfigSession's is followed by the
	///   serial number of the adapter meant (ASCII, empty while it is not known yet), and an adapter
	///   with another serial number refuses the session;
	/// - the reply begins with the success byte (Ack; any other value is a failure), then the value
	///   as ASCII text: an enum by its name, a flag as 1 or 0, a number in decimal; a reply with two
	///   values (operating mode and frequency; network key index and key) separates them with 0x01.
	/// Over USB each reply follows the 4-byte header that WvlCommUsb strips.
	///
	/// It never throws, since it runs on the listeners' threads: no device, no reply or a failed reply
	/// answers false and leaves the value as it was.
	/// </summary>
	public class USBLink2Client : IDisposable
	{
		#region Constants

		/// <summary>
		/// The request's command byte, one for each call
		/// </summary>
		enum Command : byte
		{
			StartConfigSession = 0x01,
			EndConfigSession = 0x02,
			DeviceType = 0x03,
			SerialNumber = 0x10,
			FirmwareVersion = 0x11,
			WarrantyDate = 0x12,
			CableID = 0x13,
			StationName = 0x14,
			WirelessMode = 0x15,
			BluetoothMacAddress = 0x16,
			MacAddress = 0x17,
			BluetoothName = 0x18,
			BluetoothDiscoveryMode = 0x19,
			OperatingModeAndFrequency = 0x1A,
			IPAddress = 0x1B,
			SubnetMask = 0x1C,
			DefaultGateway = 0x1D,
			DhcpMode = 0x1E,
			Ssid = 0x1F,
			NetworkAuthentication = 0x20,
			NetworkKey = 0x21,
			MiniIPAddress = 0x22,
			DefaultName = 0x23
		}

		/// <summary>
		/// The success byte that begins a reply to a request that was carried out
		/// </summary>
		const byte Ack = 0x01;

		/// <summary>
		/// Separates the two values of a reply that carries two
		/// </summary>
		const char Separator = (char)0x01;

		/// <summary>
		/// The longest reply read
		/// </summary>
		const int MaxReplyLength = 256;
		#endregion

		#region Variables
		USBLink2Info usblink2Info;
		IWvlComm comm = null;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a session with the given adapter; nothing is opened until Connect
		/// </summary>
		public USBLink2Client(USBLink2Info usblink2Info)
		{
			this.usblink2Info = usblink2Info;
		}
		#endregion

		#region Connection

		public bool Connected
		{
			get
			{
				try
				{
					return (this.comm != null) && this.comm.Connected;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Opens the link: USB when the adapter's ConnectionType is Usb, else TCP to its IP address
		/// </summary>
		public void Connect()
		{
			try
			{
				if (this.comm == null)
				{
					if (this.usblink2Info.ConnectionType == Usblink2ConnectionType.Usb)
						this.comm = new WvlCommUsb(this.usblink2Info.IsUsblink3 ? this.usblink2Info.Usbl3Device : this.usblink2Info.UsbDevice);
					else
						this.comm = new WvlCommTcp(this.usblink2Info.IPAddress);
				}
				this.comm.Connect();
			}
			catch (Exception)
			{
			}
		}

		public void Disconnect()
		{
			try
			{
				if (this.comm != null)
					this.comm.Disconnect();
			}
			catch (Exception)
			{
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Sends the command (with its argument) and returns the reply's value text, or null when the
		/// exchange or the request failed
		/// </summary>
		string Exchange(Command command, string argument)
		{
			try
			{
				if (!this.Connected)
					return null;

				byte[] request = new byte[1 + Encoding.ASCII.GetByteCount(argument)];
				request[0] = (byte)command;
				Encoding.ASCII.GetBytes(argument, 0, argument.Length, request, 1);
				if (this.comm.Send(request, 0, request.Length) != request.Length)
					return null;

				byte[] reply = new byte[MaxReplyLength];
				int length = this.comm.Receive(reply, 0, reply.Length);
				if (length < 1 || reply[0] != Ack)
					return null;

				return Encoding.ASCII.GetString(reply, 1, length - 1).TrimEnd('\0');
			}
			catch (Exception)
			{
				return null;
			}
		}

		bool GetText(Command command, ref string text)
		{
			string value = Exchange(command, String.Empty);
			if (value == null)
				return false;
			text = value;
			return true;
		}

		/// <summary>
		/// The two values of a reply that carries two, or null
		/// </summary>
		string[] GetPair(Command command)
		{
			string value = Exchange(command, String.Empty);
			string[] values = (value == null) ? null : value.Split(Separator);
			return (values != null && values.Length == 2) ? values : null;
		}

		bool GetFlag(Command command, ref bool flag)
		{
			string value = Exchange(command, String.Empty);
			if (value == null)
				return false;
			flag = value.Trim() == "1";
			return true;
		}

		/// <summary>
		/// Sets value from an enum name; false (value unchanged) when the text names none
		/// </summary>
		static bool ParseEnum<T>(string text, ref T value) where T : struct
		{
			T parsed;
			if (text == null || !Enum.TryParse(text.Trim(), out parsed))
				return false;
			value = parsed;
			return true;
		}
		#endregion

		#region Session

		public bool StartConfigSession(ref WvlServerMode serverMode)
		{
			return ParseEnum(Exchange(Command.StartConfigSession, this.usblink2Info.SerialNumber ?? String.Empty), ref serverMode);
		}

		public bool EndConfigSession()
		{
			return Exchange(Command.EndConfigSession, String.Empty) != null;
		}

		public bool GetUsblink2DeviceType(ref Usblink2DeviceType deviceType)
		{
			return ParseEnum(Exchange(Command.DeviceType, String.Empty), ref deviceType);
		}
		#endregion

		#region Settings

		public bool GetSerialNumber(ref string serialNumber)
		{
			return GetText(Command.SerialNumber, ref serialNumber);
		}

		public bool GetFirmwareVersion(ref string firmwareVersion)
		{
			return GetText(Command.FirmwareVersion, ref firmwareVersion);
		}

		public bool GetWarrantyDate(ref string warrantyDate)
		{
			return GetText(Command.WarrantyDate, ref warrantyDate);
		}

		public bool GetCableID(ref CableIDInfo cableID)
		{
			return ParseEnum(Exchange(Command.CableID, String.Empty), ref cableID);
		}

		public bool GetStationName(ref string stationName)
		{
			return GetText(Command.StationName, ref stationName);
		}

		public bool GetWirelessMode(ref WirelessMode wirelessMode)
		{
			return ParseEnum(Exchange(Command.WirelessMode, String.Empty), ref wirelessMode);
		}

		public bool GetBluetoothMacAddress(ref string macAddress)
		{
			return GetText(Command.BluetoothMacAddress, ref macAddress);
		}

		public bool GetMacAddress(ref string macAddress)
		{
			return GetText(Command.MacAddress, ref macAddress);
		}

		public bool GetBluetoothName(ref string bluetoothName)
		{
			return GetText(Command.BluetoothName, ref bluetoothName);
		}

		public bool GetBluetoothDiscoveryMode(ref bool discoveryEnabled)
		{
			return GetFlag(Command.BluetoothDiscoveryMode, ref discoveryEnabled);
		}

		public bool GetOperatingModeAndFrequency(ref OperatingMode operatingMode, ref Frequency frequency)
		{
			string[] values = GetPair(Command.OperatingModeAndFrequency);
			OperatingMode mode = operatingMode;
			Frequency freq = frequency;
			if (values == null || !ParseEnum(values[0], ref mode) || !ParseEnum(values[1], ref freq))
				return false;
			operatingMode = mode;
			frequency = freq;
			return true;
		}

		public bool GetIPAddress(ref string ipAddress)
		{
			return GetText(Command.IPAddress, ref ipAddress);
		}

		public bool GetSubnetMask(ref string subnetMask)
		{
			return GetText(Command.SubnetMask, ref subnetMask);
		}

		public bool GetDefaultGateway(ref string defaultGateway)
		{
			return GetText(Command.DefaultGateway, ref defaultGateway);
		}

		public bool GetDhcpMode(ref bool dhcpEnabled)
		{
			return GetFlag(Command.DhcpMode, ref dhcpEnabled);
		}

		public bool GetSsid(ref string ssid)
		{
			return GetText(Command.Ssid, ref ssid);
		}

		public bool GetNetworkAuthentication(ref Security security)
		{
			return ParseEnum(Exchange(Command.NetworkAuthentication, String.Empty), ref security);
		}

		public bool GetNetworkKey(ref string networkKey, ref short keyIndex)
		{
			string[] values = GetPair(Command.NetworkKey);
			short index;
			if (values == null || !short.TryParse(values[0], out index))
				return false;
			keyIndex = index;
			networkKey = values[1];
			return true;
		}

		public bool GetMiniIPAddress(ref string ipAddress)
		{
			return GetText(Command.MiniIPAddress, ref ipAddress);
		}

		public bool GetDefaultName(ref string defaultName)
		{
			return GetText(Command.DefaultName, ref defaultName);
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				if (this.comm != null)
					this.comm.Dispose();
			}
			catch (Exception)
			{
			}
			this.comm = null;
		}
		#endregion
	}
}
