using System;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// The adapter's server mode, as its beacon carries it in the 5th field (by name) and as
	/// StartConfigSession answers it (by value).
	/// </summary>
	public enum WvlServerMode
	{
		None = 0,
		Idle = 1,
		Connected = 2,
		Configuration = 3
	}

	/// <summary>
	/// The kind of adapter, as GetUsblink2DeviceType answers it
	/// </summary>
	public enum Usblink2DeviceType
	{
		USB_Only = 0,
		USB_WiFi = 1,
		USB_Bluetooth = 2,
		USB_WiFiBt = 3,
		CIL7_USB_Only = 4,
		EDL3_USB_Only = 5
	}

	/// <summary>
	/// How the adapter is reached (ConnectUtility.ini: WIRELESS or USB)
	/// </summary>
	public enum Usblink2ConnectionType
	{
		Wireless = 0,
		Usb = 1
	}

	/// <summary>
	/// The 802.11 mode of the adapter's WiFi interface
	/// </summary>
	public enum WirelessMode
	{
		WirelessModeUnknown = 0,
		WirelessMode80211b = 1,
		WirelessMode80211g = 2,
		WirelessMode80211bg = 3,
		WirelessMode80211n = 4,
		WirelessMode80211bgn = 5
	}

	public enum OperatingMode
	{
		None = 0,
		Infrastructure = 1,
		AdHoc = 2,
		MicroAP = 3
	}

	public enum Frequency
	{
		Automatic = 0,
		GHz2_4 = 1,
		GHz5_0 = 2
	}

	public enum Security
	{
		Disabled = 0,
		Wep = 1,
		Wpa = 2
	}

	/// <summary>
	/// The cable attached to the adapter, one byte (shown as "1A [Name]")
	/// </summary>
	public enum CableIDInfo : byte
	{
		Model_Invalid = 0x00,
		Model_Deutsch9Pin = 0x1A,
		Model_Deutsch6Pin = 0x1B,
		Model_Obd2 = 0x1C
	}
}
