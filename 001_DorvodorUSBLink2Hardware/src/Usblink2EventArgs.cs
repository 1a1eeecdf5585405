/*
 * Declares the handler delegates for the adapter events and two argument classes whose adapter
 * values are set once by the constructor and only read afterwards.
 */
using System;

namespace Dorvodor.USBLink2.Hardware
{
	/// <summary>
	/// Handler type for the added, removed and changed events of both adapter families, as the
	/// example subscribes them.
	/// </summary>
	public delegate void Usblink2EventHandler(object sender, Usblink2EventArgs e);

	public delegate void SelectedWvlChangedEventHandler(object sender, SelectedWvlChangedEventArgs e);

	public delegate void WvlBeaconReceivedEventHandler(object sender, WvlBeaconReceivedEventArgs e);

	public delegate void DeviceAttachedEventHandler(object sender, DeviceAttachedEventArgs e);

	/// <summary>
	/// Carries the adapter that was added, removed or changed
	/// </summary>
	public class Usblink2EventArgs : EventArgs
	{
		private USBLink2Info usblink2Info;

		public Usblink2EventArgs(USBLink2Info usblink2Info)
		{
			this.usblink2Info = usblink2Info;
		}

		public USBLink2Info USBLink2Info
		{
			get { return this.usblink2Info; }
		}
	}

	/// <summary>
	/// Carries the previously and the newly selected adapter
	/// </summary>
	public class SelectedWvlChangedEventArgs : EventArgs
	{
		private USBLink2Info oldSelectedWvl;
		private USBLink2Info newSelectedWvl;

		/// <summary>
		/// Neither argument is checked; the example's PrintSelected tests the old adapter for null
		/// and reads the new one directly.
		/// </summary>
		public SelectedWvlChangedEventArgs(USBLink2Info oldSelectedWvl, USBLink2Info newSelectedWvl)
		{
			this.oldSelectedWvl = oldSelectedWvl;
			this.newSelectedWvl = newSelectedWvl;
		}

		public USBLink2Info OldSelectedWvl
		{
			get { return this.oldSelectedWvl; }
		}

		public USBLink2Info NewSelectedWvl
		{
			get { return this.newSelectedWvl; }
		}
	}
}
