/*
 * Prints the legacy driver flags, the load library and the infrastructure profile that
 * USBLink2Manager reports, then runs a message loop on this thread in which a manager owned by a
 * hidden form reports adapter events to the console. Handlers are attached before Start, so events
 * raised once the manager starts reach them. The loop ends through Application.ExitThread when the
 * timer fires, after which the manager is stopped and then disposed.
 */
using System;
using System.Windows.Forms;
using Dorvodor.USBLink2.Hardware;

namespace USBLink2Example
{
	/// <summary>
	/// Example caller of the USB-Link library: lists the adapters that USBLink2Manager finds (USB and
	/// wireless) and prints its events, until it is closed or the given number of seconds has passed.
	/// Usage: USBLink2Example.exe [seconds]
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			int seconds = 0;
			// A first argument that is not a whole number ends the program with exit code 2. With
			// no argument, seconds stays 0, and 0 or a negative number keeps the loop running with
			// no timer.
			if (args.Length > 0 && !int.TryParse(args[0], out seconds))
			{
				Console.Error.WriteLine("Usage: USBLink2Example.exe [seconds]");
				return 2;
			}

			USBLink2Manager.CheckLegacyDriversInstalled();
			Console.WriteLine("Legacy drivers: USB-Link 2 {0}, INLINE7 {1}, EDL3 {2}",
				USBLink2Manager.UsbLink2DriversInstalled, USBLink2Manager.INLINE7DriversInstalled, USBLink2Manager.Edl3DriversInstalled);
			Console.WriteLine("Load library: {0}", USBLink2Manager.ReadLoadLibrary());

			USBLink2Info profile = new USBLink2Info();
			USBLink2Manager.GetInfrastructureConfigurationFromXML(ref profile);
			Console.WriteLine("Infrastructure profile: SSID {0}, DHCP {1}, IP {2}, subnet {3}, gateway {4}, security {5}, key index {6}, frequency {7}",
				profile.Ssid, profile.DhcpEnabled, profile.IPAddress, profile.SubnetMask, profile.DefaultGateway,
				profile.NetworkAuthentication, profile.NetworkKeyIndex, profile.Frequency);

			// The hidden form owns the manager; its handle is made on this thread, which pumps below.
			using (Form owner = new Form())
			{
				// Reading Handle creates the window handle now, on this thread, before the manager
				// is given the form.
				IntPtr handle = owner.Handle;
				using (USBLink2Manager manager = new USBLink2Manager(owner))
				{
					manager.USBLink2Added += (sender, e) => Print("USBLink2Added", e.USBLink2Info);
					manager.USBLink2Removed += (sender, e) => Print("USBLink2Removed", e.USBLink2Info);
					manager.USBLink2Changed += (sender, e) => Print("USBLink2Changed", e.USBLink2Info);
					manager.USBLink3Added += (sender, e) => Print("USBLink3Added", e.USBLink2Info);
					manager.USBLink3Removed += (sender, e) => Print("USBLink3Removed", e.USBLink2Info);
					manager.USBLink3Changed += (sender, e) => Print("USBLink3Changed", e.USBLink2Info);
					manager.SelectedUSBLink2Changed += (sender, e) => PrintSelected("SelectedUSBLink2Changed", e);
					manager.SelectedUSBLink3Changed += (sender, e) => PrintSelected("SelectedUSBLink3Changed", e);

					Timer timer = new Timer();
					if (seconds > 0)
					{
						// Seconds become milliseconds: 30 gives an Interval of 30000.
						timer.Interval = seconds * 1000;
						timer.Tick += (sender, e) => Application.ExitThread();
						timer.Start();
					}

					manager.Start();
					Console.WriteLine("Listening{0}", seconds > 0 ? " for " + seconds + " s" : " (Ctrl+C ends)");
					// The loop has no main form, so closing the hidden form does not end it; the
					// timer's ExitThread call is what returns control to the lines below.
					Application.Run();
					timer.Dispose();
					manager.Stop();
				}
			}
			return 0;
		}

		static void Print(string name, USBLink2Info info)
		{
			Console.WriteLine("{0}: SN {1}, name {2}, firmware {3}, type {4}, connection {5}, default {6}",
				name, info.SerialNumber, info.Name, info.FirmwareVersion, info.DeviceType, info.ConnectionType, info.IsDefault);
			Console.WriteLine("    IP {0}, subnet {1}, gateway {2}, DHCP {3}, SSID {4}, mode {5}, frequency {6}, security {7}, wireless {8}",
				info.IPAddress, info.SubnetMask, info.DefaultGateway, info.DhcpEnabled, info.Ssid,
				info.OperatingMode, info.Frequency, info.NetworkAuthentication, info.WirelessMode);
			Console.WriteLine("    MAC {0}, cable {1}, warranty {2}, server mode {3}",
				info.MacAddress, info.CableID, info.NodeWarrantyStart, info.ServerMode);
		}

		static void PrintSelected(string name, SelectedWvlChangedEventArgs e)
		{
			// The old adapter may be null and then prints as an empty serial number; the new one
			// is read without a check.
			Console.WriteLine("{0}: from SN {1} to SN {2}", name,
				e.OldSelectedWvl == null ? "" : e.OldSelectedWvl.SerialNumber, e.NewSelectedWvl.SerialNumber);
		}
	}
}
