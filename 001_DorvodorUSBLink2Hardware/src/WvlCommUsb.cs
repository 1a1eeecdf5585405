using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// Class providing the ability to send and receive to and from the USB-Link2 using RP1210 USB
	/// </summary>
	public class WvlCommUsb : IWvlComm
	{
		#region Variables

		/// <summary>
		/// The USB device to communicate on
		/// </summary>
		UsbDevice usbDevice = null;

		/// <summary>
		/// The receives timeout value
		/// </summary>
		private int rx = 2000;

		/// <summary>
		/// The transmit timeout value
		/// </summary>
		private int tx = 2000;

		/// <summary>
		/// Read from the device every time, so an ID the device changes after reconnecting is used
		/// for the next call.
		/// </summary>
		private short clientid { get { return this.usbDevice.RP1210ID; } }

		#endregion

		#region Constructors
		/// <summary>
		/// Creates an instance of a WVL USB communication class
		/// </summary>
		/// <param name="usbDevice">The USB device to communicate with</param>
		public WvlCommUsb(UsbDevice usbDevice)
		{
			if (usbDevice == null)
				throw new ArgumentNullException("usbDevice");

			this.usbDevice = usbDevice;
		}

		~WvlCommUsb()
		{
			Dispose(false);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Converts a byte array into a hex string
		/// </summary>
		/// <param name="buffer">The byte array containing the data to be converted</param>
		/// <param name="length">The length of the data in the buffer</param>
		/// <returns></returns>
		static public string GetHexBufferString(byte[] buffer, uint length)
		{
			StringBuilder sb = new StringBuilder();
			if (buffer != null)
			{
				// length is uint, so the loop compares i with it as unsigned; a length past the
				// buffer end throws.
				for (int i = 0; i < length; i++)
				{
					sb.Append("0x" + buffer[i].ToString("X2") + " ");
				}
			}
			return sb.ToString().Trim();
		}
		#endregion

		#region IWvlComm Members
		/// <summary>
		/// Returns whether the USB device is connected
		/// (Used internally)
		/// </summary>
		public bool Connected
		{
			get 
			{ 
				return (this.usbDevice.ConnectedStatus);
			}
		}

		/// <summary>
		/// Gets or sets the receive timeout
		/// </summary>
		public int ReceiveTimeout
		{
			get
			{
				return this.rx;
			}

			set
			{
				this.rx = value;
			}
		}

		/// <summary>
		/// Gets or sets the transmit timeout
		/// </summary>
		public int SendTimeout
		{
			get
			{
				return this.tx;
			}

			set
			{
				this.tx = value;
			}
		}

		/// <summary>
		/// Gets the maximum packet length for one packet (1024 bytes)
		/// </summary>
		public int OptimumPacketLength 
		{ 
			// Should be masked by the driver - driver can handle whatever will the tool support
			get
			{ 
				return 1024;				
			} 
		}

		/// <summary>
		/// Connect to the WVL (USB doesn't require this)
		/// </summary>
		public void Connect()
		{
			// The settings-broadcast listener is paused while this class uses the device, because
			// both read from the same client and a listener read would take replies meant for
			// Receive.
			this.usbDevice.SetSettingsBroadcastListener = false;
		}

		/// <summary>
		/// Disconnect from the WVL (USB doesn't require this)
		/// </summary>
		public void Disconnect()
		{
			this.usbDevice.SetSettingsBroadcastListener = true;
		}

		/// <summary>
		/// Disconnect from the WVL (USB doesn't require this)
		/// </summary>
		/// <param name="reuseSocket">Flag indicating whether to reopen the socket at the next connection</param>
		public void Disconnect(bool reuseSocket)
		{
			this.usbDevice.SetSettingsBroadcastListener = true;
		}

		/// <summary>
		/// Transmits a byte buffer to the WVL
		/// </summary>
		/// <param name="buffer">The output buffer containing the data to send</param>
		/// <param name="offset">The offset within the buffer of the data to be sent</param>
		/// <param name="length">The number of bytes to send</param>
		/// <returns>The number of bytes sent</returns>
		public int Send(byte[] buffer, int offset, int length)
		{
			int txlen = 0;
			short status = -1;	// Stays -1, nothing sent, when no USB-Link2 driver is installed

			// Send the data
			if (this.usbDevice.IsUsblink3)
			{
				// length is cast to short, so lengths above 32767 wrap to negative values.
				status = Rp1210ApiUsbl3.RP1210_SendMessage(this.clientid, buffer, (short)length, 0, 0);
			}
			else
			{
				if (USBLink2Manager.INLINE7DriversInstalled)
				{
					status = Rp1210Api.RP1210_SendMessage(this.clientid, buffer, (short)length, 0, 0);
				}
			}

			if (status == 0)
			{
				txlen = length;
			}

			return txlen;
		}

		/// <summary>
		/// Receives a buffer from the WVL
		/// </summary>
		/// <param name="buffer">Location to store the received data</param>
		/// <param name="offset">Index to place intot the buffer to start placing the receive data</param>
		/// <param name="length">Number of bytes to receive from the WVL</param>
		/// <returns>Number of bytes received including the success byte</returns>
		public int Receive(byte[] buffer, int offset, int length)
		{
			short rxlen = 0;
			int retries = 0;
			// Allocated with the caller's length and filled from index 0, so the returned data
			// carries the 4-byte header that is stripped below.
			byte[] tmpBuffer = new byte[length];

			do
			{
				if (this.usbDevice.IsUsblink3)
				{
					rxlen = Rp1210ApiUsbl3.RP1210_ReadMessage(this.clientid, tmpBuffer, (short)length, 0);

				}
				else
				{
					if (USBLink2Manager.INLINE7DriversInstalled)
					{
						rxlen = Rp1210Api.RP1210_ReadMessage(this.clientid, tmpBuffer, (short)length, 0);
					}
				}

				// The first 4 bytes of each read are dropped and the rest goes to buffer from
				// offset. A 10-byte read puts 6 bytes in buffer and returns 6.
				if (rxlen > 4)
				{
					Array.Copy(tmpBuffer, 4, buffer, offset, rxlen-4);

					rxlen -= 4;
					break;
				}
				else if (rxlen < 0)
				{
					// A negative value is returned to the caller as is; 0 to 4 bytes count as
					// nothing received and the loop retries.
					break;
				}

				rxlen = 0;
				Thread.Sleep(50);
				// Every retry adds 50 ms; the loop ends once the total passes ReceiveTimeout,
				// about 41 tries at the default 2000. Time spent inside the read call itself is
				// not counted.
				retries += 50;
			}
			while (retries <= this.ReceiveTimeout);

			// A short read of 1 to 4 bytes on the final try returns 0, as nothing was copied.
			return rxlen;
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Disposes of the resources used by this instance
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposing turns the settings-broadcast listener back on for the device.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Disconnect();
			}
		}
		#endregion
	}
}
