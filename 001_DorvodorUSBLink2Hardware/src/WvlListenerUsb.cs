using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// Watches USB for RP1210 adapters of both families on separate threads, keeps one device list
	/// per family and raises attach, detach and settings-change events from those threads.
	/// </summary>
	public class WvlListenerUsb : IDisposable
	{
		private const short DeviceID = 11; //Device Id for USB listener.  Server will always be 0 - we'll always initiate the connection from here.
		private const string Protocol = "USBWIFISETTINGS"; //Custom protocol for our wi-fi settings over USB - no vehicle comms occur. This is very short.
		#region Members

		/// <summary>
		/// All three worker loops share this one flag, so stopping either family's polling thread
		/// also ends the other loops at their next check.
		/// </summary>
		private bool m_bStop = true; //Initially true so our thread loops don't start executing.

		//USB
		short clientID = 0;

		//USB-Link3
		short usbl3ClientID = 0;

		//Hardware Status Polling Thread
		Thread hardwareStatusThread = null;

		//USB-Link3 Hardware Status Polling Thread.
		Thread usbl3HardwareStatusThread = null;

		Thread settingsChangeBroadcastListenerThread = null;
		internal List<UsbDevice> deviceList = null;
		internal List<UsbDevice> usbl3DeviceList = null;	// USB-Link3
		EventWaitHandle evListentoWiFiSettingsChangeBroadcast = null;
		EventWaitHandle evListentoUsbl3WiFiSettingsChangeBroadcast = null;
		#endregion Members

		#region Events
		public event DeviceAttachedEventHandler Usbl3DeviceAttached;
		public event DeviceAttachedEventHandler DeviceAttached;
		public event DeviceAttachedEventHandler Usbl3DeviceDetached;
		public event DeviceAttachedEventHandler DeviceDetached;
		public event DeviceAttachedEventHandler SettingsChangeBroadcastReceived;
		public event DeviceAttachedEventHandler Usbl3SettingsChangeBroadcastReceived;

		#endregion Events

		#region Properties

		//By default, we don't want to broadcast that the device's settings have changed.  Only want to do that if we know that the technician modified the device settings via our config program.
		public bool StartBroadcastListener
		{
			// Both handles are created only in Start, so setting this before Start throws a
			// NullReferenceException.
			set
			{
				if (value)
				{
					this.evListentoWiFiSettingsChangeBroadcast.Set();
					this.evListentoUsbl3WiFiSettingsChangeBroadcast.Set();

				}
				else
				{
					this.evListentoWiFiSettingsChangeBroadcast.Reset();
					this.evListentoUsbl3WiFiSettingsChangeBroadcast.Reset();
				}

			}
		}

		#endregion Properties

		#region Constructor/Destructor
		public WvlListenerUsb()
		{
			this.deviceList = new List<UsbDevice>();
			this.usbl3DeviceList = new List<UsbDevice>();	// USB-Link3

			if (USBLink2Manager.INLINE7DriversInstalled)
			{
				// When the INLINE7 drivers are absent the USB-Link2 client ID stays 0, which looks
				// like a valid connection to later code.
				this.clientID = USBLink2.Hardware.Rp1210Api.RP1210_ClientConnect(0, DeviceID, Protocol, 12000, 12000, 0);
			}

			// USB-Link3
			this.usbl3ClientID = Rp1210ApiUsbl3.RP1210_ClientConnect(0, DeviceID, Protocol, 12000, 12000, 0);
		}

		/// <summary>
		/// IDs above 127 are treated as connect failures throughout this class, so only IDs from 0
		/// to 127 are disconnected here.
		/// </summary>
		~WvlListenerUsb()
		{
			this.Dispose(false);
		}
		#endregion Constructor/Destructor

		public UsbDevice[] GetDetectedUsblink3s()
		{
			return this.usbl3DeviceList.ToArray();
		}

		public UsbDevice[] GetDetectedUsblink2s()
		{
			return this.deviceList.ToArray();
		}

		#region USB-Link3
		private bool Usbl3DeviceAttach()
		{
			// The device gets the broadcast handle by reference, so it shares the handle this
			// class creates in Start and not the null one held before Start runs.
			UsbDevice wvlDevice = new UsbDevice(this.usbl3ClientID, true, ref this.evListentoUsbl3WiFiSettingsChangeBroadcast);
			lock (this.usbl3DeviceList)
			{
				wvlDevice.IsUsblink3 = true;
				this.usbl3DeviceList.Add(wvlDevice);
			}
			// Raised outside the lock so handlers can call back into the list without blocking the
			// polling thread on its own lock.
			OnDeviceAttached(new DeviceAttachedEventArgs(wvlDevice));

			return (true);
		}
		#endregion USB-Link3

		#region USB-Link2
		private bool DeviceAttach()
		{
			UsbDevice wvlDevice = new UsbDevice(this.clientID, true, ref this.evListentoWiFiSettingsChangeBroadcast);
			lock (this.deviceList)
			{
				wvlDevice.IsUsblink3 = false;
				this.deviceList.Add(wvlDevice);
			}
			OnDeviceAttached(new DeviceAttachedEventArgs(wvlDevice));

			return (true);
		}
		#endregion USB-Link2

		private void CloseUSBLink2IfNotInitialized(short clientID)
		{
			// Only the exact value 128 triggers the process lookup; other failure codes above 127
			// are left alone.
			if (clientID == 128)
			{
				Process[] processes = Process.GetProcessesByName("CIL7R32");

				if ((processes != null) && (processes.Length > 0))
				{
					//If the program is not initialized close it
					Process p = processes[0];
					// Kill ends the program; Process.Close releases only this Process object.
					p.Kill();
					p.Close();
				}
			}
		}

		private void CloseUSBLink3IfNotInitialized(short clientID)
		{
			// Tests the field rather than the parameter; the only caller passes the same field, so
			// the two agree.
			if (this.usbl3ClientID == 128)
			{
				Process[] processes = Process.GetProcessesByName("CULN3R32");

				if ((processes != null) && (processes.Length > 0))
				{
					//If the program is not initialized close it
					Process p = processes[0];
					p.Kill();
					p.Close();
				}
			}
		}

		private void DeviceDetach()
		{
			lock (this.deviceList)
			{
				// Detaches only when exactly one device is listed; with zero or several devices
				// nothing is removed or raised.
				if (this.deviceList.Count == 1)
				{
					UsbDevice wvlDevice = this.deviceList[0];
					if (wvlDevice != null)
					{
						this.deviceList.Remove(wvlDevice);
						OnDeviceDetached(new DeviceAttachedEventArgs(wvlDevice));
					}
				}
			}
		}

		private void Usbl3DeviceDetach()
		{
			lock (this.usbl3DeviceList)
			{
				if (this.usbl3DeviceList.Count == 1)
				{
					UsbDevice wvlDevice = this.usbl3DeviceList[0];
					if (wvlDevice != null)
					{
						this.usbl3DeviceList.Remove(wvlDevice);
						OnDeviceDetached(new DeviceAttachedEventArgs(wvlDevice));
					}
				}
			}
		}

		public void Start()
		{
			// Each thread is created again only once it has ended; calling Start again while the
			// threads run does nothing.
			if (USBLink2Manager.INLINE7DriversInstalled && (this.hardwareStatusThread == null || !this.hardwareStatusThread.IsAlive))
			{
				this.m_bStop = false;
				this.hardwareStatusThread = new Thread(this.HardwareStatus);
				this.hardwareStatusThread.IsBackground = true;
				this.hardwareStatusThread.Name = "USB-Link2 Hardware Status Thread";
				this.hardwareStatusThread.Start();
			}

			// USB-Link3
			if (this.usbl3HardwareStatusThread == null || !this.usbl3HardwareStatusThread.IsAlive)
			{
				this.m_bStop = false;
				this.usbl3HardwareStatusThread = new Thread(usbl3HardwareStatus);
				this.usbl3HardwareStatusThread.IsBackground = true;
				this.usbl3HardwareStatusThread.Name = "USB-Link3 Hardware Status Thread";
				this.usbl3HardwareStatusThread.Start();
			}

			if (this.settingsChangeBroadcastListenerThread == null || !this.settingsChangeBroadcastListenerThread.IsAlive)
			{
				// The handles start unsignalled, so the listener reads nothing until
				// StartBroadcastListener is set to true.
				this.evListentoWiFiSettingsChangeBroadcast = new EventWaitHandle(false, EventResetMode.ManualReset);
				this.evListentoUsbl3WiFiSettingsChangeBroadcast = new EventWaitHandle(false, EventResetMode.ManualReset);
				this.settingsChangeBroadcastListenerThread = new Thread(SettingsChangeBroadcastMsgListener);
				this.settingsChangeBroadcastListenerThread.Name = "USB-Link2 Settings Changed Broadcast Listener Thread";
				this.settingsChangeBroadcastListenerThread.IsBackground = true;
				this.settingsChangeBroadcastListenerThread.Start();
			}
		}

		public void Stop(bool simulateDetach)
		{
			// Disconnecting the client is meant to release a blocked status call so that Join can
			// return.
			if ((this.hardwareStatusThread != null) && this.hardwareStatusThread.IsAlive)
			{
				this.m_bStop = true;	// loop control flag
				Rp1210Api.RP1210_ClientDisconnect(this.clientID);	// Hope this will interrupt the Rp1210Api.RP1210_GetHardwareStatus() call!
				this.hardwareStatusThread.Join();
				this.hardwareStatusThread = null;
				this.clientID = 128;	// Reconnect at the next Start
			}

			// USB-Link2
			if (simulateDetach)
			{
				// Each pass removes at most one device, and DeviceDetach removes only when one
				// device is listed, so at most one detach event is raised; Clear then drops any
				// that remain without an event.
				foreach (UsbDevice wvlDevice in this.GetDetectedUsblink2s())
				{
					this.DeviceDetach();
				}
			}
			this.deviceList.Clear();

			// USB-Link3
			this.StopUsbl3(simulateDetach);
		}

		// USB-Link3
		public void StopUsbl3(bool simulateDetach)
		{
			if ((this.usbl3HardwareStatusThread != null) && this.usbl3HardwareStatusThread.IsAlive)
			{
				// Setting the shared flag here also stops the USB-Link2 thread and the broadcast
				// listener.
				this.m_bStop = true;	// loop control flag
				Rp1210ApiUsbl3.RP1210_ClientDisconnect(this.usbl3ClientID);	// Hope this will interrupt the Rp1210Api.RP1210_GetHardwareStatus() call!
				this.usbl3HardwareStatusThread.Join();
				this.usbl3HardwareStatusThread = null;
				this.usbl3ClientID = 128;	// Reconnect at the next Start
			}

			if (simulateDetach)
			{
				foreach (UsbDevice wvlDevice in this.GetDetectedUsblink3s())
				{
					this.Usbl3DeviceDetach();
				}
			}
			this.usbl3DeviceList.Clear();
		}

		/// <summary>
		/// Polling loop for the USB-Link2 client: reconnects every 500 ms while the ID is invalid,
		/// otherwise turns status codes 148 (leave loop), 142 (detach) and 0 with bit 0 of
		/// clientInfo set (attach) into list changes.
		/// </summary>
		private void HardwareStatus()
		{
			short status = 0;
			byte[] clientInfo = new byte[16];
			byte[] bCob = { 1 };

			while (!this.m_bStop)
			{
				// 127 is the highest accepted client ID; any larger value is treated as a failed
				// connect.
				if (this.clientID > 127) //  if not initialized checkout and re-initialized (wait before attempting to reinitialize)
				{
					Thread.Sleep(500);
					if (this.clientID > 127)
					{
						this.clientID = USBLink2.Hardware.Rp1210Api.RP1210_ClientConnect(0, DeviceID, Protocol, 12000, 12000, 0);
						if (this.clientID > 127)
						{
							CloseUSBLink2IfNotInitialized(clientID);
						}
					}
				}
				else
				{
					// OK, now go into the loop and see what's up...
					try
					{
						// The last argument 0 asks for status without blocking; the later call
						// with 1 blocks until the status changes.
						status = USBLink2.Hardware.Rp1210Api.RP1210_GetHardwareStatus(this.clientID, clientInfo, (short)clientInfo.Length, 0);
						if (status == 148)
						{
							break; //exit.
						}
						else if (status == 142)
						{
							this.DeviceDetach();
							bCob[0] = 0;
							Rp1210Api.RP1210_SendCommand(18, this.clientID, bCob, (short)bCob.Length);
						}
						else if ((status == 0) && ((clientInfo[0] & 1) == 1))
						{
							//The RP1210 device is available. Call your application's "attach" functionality
							bCob[0] = 1;
							// The attach sequence sends command 3, then command 18 with byte 1,
							// then waits 150 ms before the device is added; detach sends command
							// 18 with byte 0.
							Rp1210Api.RP1210_SendCommand(3, clientID, null, 0);
							Rp1210Api.RP1210_SendCommand(18, this.clientID, bCob, (short)bCob.Length);
							Thread.Sleep(150);
							this.DeviceAttach();
						}
						// After a detach the status is read again at once; a 0 result means
						// another adapter is present, so the blocking lost-device check is
						// skipped.
						if (status == 142)
						{
							status = USBLink2.Hardware.Rp1210Api.RP1210_GetHardwareStatus(this.clientID, clientInfo, (short)clientInfo.Length, 0);
							if (status == 0)
							{
								//If another device is available continue the loop without checking to see if a device is lost.
								continue;
							}
						}

						//See if the device is lost.
						status = USBLink2.Hardware.Rp1210Api.RP1210_GetHardwareStatus(this.clientID, clientInfo, (short)clientInfo.Length, 1);
						if (status == 128)
						{
							// Setting the ID to 128 sends the next pass into the reconnect branch.
							this.clientID = 128; //Reset for next iteration.
							this.DeviceDetach();
						}
					}
					catch (ThreadAbortException)
					{
						// A ThreadAbortException is raised again when its catch block ends, so
						// this sleep only delays the abort.
						Thread.Sleep(1000); //Delay so we don't keep spinning.
					}
				}
			}
		}

		/// <summary>
		/// Same polling sequence as HardwareStatus, applied to the USB-Link3 client and list.
		/// </summary>
		private void usbl3HardwareStatus()
		{
			short status = 0;
			byte[] clientInfo = new byte[16];
			byte[] bCob = { 1 };

			while (!this.m_bStop)
			{
				if (this.usbl3ClientID > 127) //  if not initialized checkout and re-initialized (wait before attempting to reinitialize)
				{
					Thread.Sleep(500);
					if (this.usbl3ClientID > 127)
					{
						this.usbl3ClientID = Rp1210ApiUsbl3.RP1210_ClientConnect(0, DeviceID, Protocol, 12000, 12000, 0);
						if (this.usbl3ClientID > 127)
						{
							this.CloseUSBLink3IfNotInitialized(usbl3ClientID);
						}
					}
				}
				else
				{
					// OK, now go into the loop and see what's up...
					try
					{
						status = Rp1210ApiUsbl3.RP1210_GetHardwareStatus(this.usbl3ClientID, clientInfo, (short)clientInfo.Length, 0);
						if (status == 148)
						{
							break; //exit.
						}
						else if (status == 142)
						{
							this.Usbl3DeviceDetach();
							bCob[0] = 0;
							Rp1210ApiUsbl3.RP1210_SendCommand(18, this.usbl3ClientID, bCob, (short)bCob.Length);
						}
						else if ((status == 0) && ((clientInfo[0] & 1) == 1))
						{
							//The RP1210 device is available. Call your application's "attach" functionality
							bCob[0] = 1;
							Rp1210ApiUsbl3.RP1210_SendCommand(3, this.usbl3ClientID, null, 0);
							Rp1210ApiUsbl3.RP1210_SendCommand(18, this.usbl3ClientID, bCob, (short)bCob.Length);
							Thread.Sleep(150);
							this.Usbl3DeviceAttach();
						}
						if (status == 142)
						{
							status = Rp1210ApiUsbl3.RP1210_GetHardwareStatus(this.usbl3ClientID, clientInfo, (short)clientInfo.Length, 0);
							if (status == 0)
							{
								//If another device is available continue the loop without checking to see if a device is lost.
								continue;
							}
						}

						//See if the device is lost.
						status = Rp1210ApiUsbl3.RP1210_GetHardwareStatus(this.usbl3ClientID, clientInfo, (short)clientInfo.Length, 1);
						if (status == 128)
						{
							this.usbl3ClientID = 128; //Reset for next iteration.
							this.Usbl3DeviceDetach();
						}
					}
					catch (ThreadAbortException)
					{
						Thread.Sleep(1000); //Delay so we don't keep spinning.
					}
				}
			}
		}

		/// <summary>
		/// Polls both families in turn: each wait lasts up to 500 ms, and a USB-Link3 read adds a
		/// 1000 ms pause.
		/// </summary>
		private void SettingsChangeBroadcastMsgListener()
		{
			byte[] rxBuffer = new byte[256];
			short bytesRead = 0;

			while (!this.m_bStop)
			{
				// Nothing is read from a family until its handle is signalled through
				// StartBroadcastListener.
				if (this.evListentoWiFiSettingsChangeBroadcast.WaitOne(500))
				{
					bytesRead = 0;

					if (USBLink2Manager.INLINE7DriversInstalled)
					{
						// Without INLINE7 drivers bytesRead stays 0, so the check below never
						// passes for USB-Link2.
						bytesRead = USBLink2.Hardware.Rp1210Api.RP1210_ReadMessage(this.clientID, rxBuffer, (short)rxBuffer.Length, 0);
					}

					//Since a listen occurs for all devices using this protocol, check that we received the correct broadcast message.
					if (bytesRead == 9 && rxBuffer[4] == 3 && rxBuffer[5] == 3 && rxBuffer[8] == 0xFF)
					{
						OnSettingsChangedBroadcastMsgRecevied();
					}
				}
				if (this.evListentoUsbl3WiFiSettingsChangeBroadcast.WaitOne(500))
				{
					bytesRead = Rp1210ApiUsbl3.RP1210_ReadMessage(usbl3ClientID, rxBuffer, (short)rxBuffer.Length, 0);
					//Since a listen occurs for all devices using this protocol, check that we received the correct broadcast message.
					if (bytesRead == 9 && rxBuffer[4] == 3 && rxBuffer[5] == 3 && rxBuffer[8] == 0xFF)
					{
						OnUsbl3SettingsChangedBroadcastMsgRecevied();
					}

					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// The device's IsUsblink3 flag decides which event is raised, so attach routines must set
		/// the flag before calling this.
		/// </summary>
		protected virtual void OnDeviceAttached(DeviceAttachedEventArgs e)
		{
			if (e.Wvl.IsUsblink3)
			{
				if (this.Usbl3DeviceAttached != null)
				{
					this.Usbl3DeviceAttached(this, e);
				}
			}
			else
			{
				if (this.DeviceAttached != null)
				{
					this.DeviceAttached(this, e);
				}
			}
		}

		protected virtual void OnDeviceDetached(DeviceAttachedEventArgs e)
		{
			if (e.Wvl.IsUsblink3)
			{
				if (this.Usbl3DeviceDetached != null)
				{
					this.Usbl3DeviceDetached(this, e);
				}
			}
			else
			{
				if (this.DeviceDetached != null)
				{
					this.DeviceDetached(this, e);
				}
			}
		}

		protected virtual void OnSettingsChangedBroadcastMsgRecevied()
		{
			// Read under the list lock; the event is raised only when exactly one device is listed.
			lock (this.deviceList)
			{
				if (this.deviceList.Count == 1)
				{
					UsbDevice wvlDevice = this.deviceList[0];
					if ((wvlDevice != null) && (this.SettingsChangeBroadcastReceived != null))
					{
						this.SettingsChangeBroadcastReceived(this, new DeviceAttachedEventArgs(wvlDevice));
					}
				}
			}
		}

		protected virtual void OnUsbl3SettingsChangedBroadcastMsgRecevied()
		{
			lock (this.usbl3DeviceList)
			{
				if (this.usbl3DeviceList.Count == 1)
				{
					UsbDevice wvlDevice = this.usbl3DeviceList[0];
					if ((wvlDevice != null) && (this.Usbl3SettingsChangeBroadcastReceived != null))
					{
						this.Usbl3SettingsChangeBroadcastReceived(this, new DeviceAttachedEventArgs(wvlDevice));
					}
				}
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Both paths disconnect the client IDs that are still connected; Dispose stops the
		/// threads first.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Stop(false);
			}

			if (USBLink2Manager.INLINE7DriversInstalled && this.clientID <= 127)		//  if not initialized checkout and re-initialized
				USBLink2.Hardware.Rp1210Api.RP1210_ClientDisconnect(this.clientID);

			if (this.usbl3ClientID <= 127)
				Rp1210ApiUsbl3.RP1210_ClientDisconnect(this.usbl3ClientID);
		}
		#endregion IDisposable Members
	}

	public class DeviceAttachedEventArgs : EventArgs
	{
		private UsbDevice device = null;

		public DeviceAttachedEventArgs(UsbDevice device)
		{
			this.device = device;
		}

		public UsbDevice Wvl
		{
			get { return device; }
		}
	}
}
