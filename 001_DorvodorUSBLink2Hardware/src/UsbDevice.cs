using System;
using System.Threading;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// An adapter attached over USB: its RP1210 client and the handle that lets the settings-changed
	/// broadcast listener read from that client
	/// </summary>
	public class UsbDevice
	{
		private short rp1210ID;
		private bool connected;
		private bool isUsblink3;
		private EventWaitHandle settingsBroadcast;

		public UsbDevice(short rp1210ClientId, bool connected, ref EventWaitHandle settingsBroadcast)
		{
			this.rp1210ID = rp1210ClientId;
			this.connected = connected;
			this.settingsBroadcast = settingsBroadcast;
		}

		public bool IsUsblink3
		{
			get { return this.isUsblink3; }
			set { this.isUsblink3 = value; }
		}

		public short RP1210ID
		{
			get { return this.rp1210ID; }
		}

		public bool ConnectedStatus
		{
			get { return this.connected; }
		}

		/// <summary>
		/// True lets the broadcast listener read from the client, false pauses it
		/// </summary>
		public bool SetSettingsBroadcastListener
		{
			set
			{
				if (this.settingsBroadcast == null)
					return;
				if (value)
					this.settingsBroadcast.Set();
				else
					this.settingsBroadcast.Reset();
			}
		}
	}
}
