/*
 * Drives the manager through adapter files named by the CULN3R32_ADAPTER and CIL7R32_ADAPTER
 * variables. Each test creates, rewrites or deletes a file and then waits for the event it
 * expects. Some tests use the USB listener and WvlCommUsb directly. Others check the manager's
 * static settings helpers: the infrastructure XML, the load-library flag and the legacy driver
 * flags read from an RP121032.INI under WINDIR.
 */
using Dorvodor.USBLink2.Hardware;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace USBLink2.Tests
{
    /// <summary>
    /// Adapters attached over USB (the RP1210 driver stand-ins, each attached while its adapter file
    /// exists) and the manager's settings files.
    /// </summary>
    public class UsbTests : AdapterTestBase
    {
        [Fact]
        public void UsbAdaptersAreListedWhileTheirAdapterFilesExist()
        {
            // The test expects the file named by CULN3R32_ADAPTER to appear as a USB-Link3 and the
            // one named by CIL7R32_ADAPTER as a USB-Link2.
            string usbl3 = Adapter("usbl3.adapter", Settings("U3A0001", "Bay 4", "USB_WiFi"));
            string usbl2 = Adapter("usbl2.adapter", Settings("L2B0002", "Bay 2", "CIL7_USB_Only"));
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", usbl3);
            Environment.SetEnvironmentVariable("CIL7R32_ADAPTER", usbl2);
            // The manager starts only after both variables are set.
            USBLink2Manager manager = Manager();

            WaitFor("USBLink3Added U3A0001 Bay 4 2.10");
            WaitFor("USBLink2Added L2B0002 Bay 2 2.10");
            // Single also asserts that exactly one USB-Link3 is listed.
            USBLink2Info listed = manager.GetDetectedUsblink3s().Single();
            Assert.Equal(Usblink2ConnectionType.Usb, listed.ConnectionType);
            Assert.Equal("ShopNetwork", listed.Ssid);
            // The raw CABLE_ID value is expected back inside brackets after the "1A" prefix.
            Assert.Equal("1A [Model_Deutsch9Pin]", listed.CableID);

            // Deleting a file is the detach. Removals are matched by serial alone.
            File.Delete(usbl3);
            File.Delete(usbl2);
            WaitFor("USBLink3Removed U3A0001");
            WaitFor("USBLink2Removed L2B0002");
            Assert.Empty(manager.GetDetectedUsblink3s());
            Assert.Empty(manager.GetDetectedUsblink2s());
        }

        [Fact]
        public void ChangingTheAdapterFileRereadsTheSettings()
        {
            string usbl3 = Adapter("usbl3.adapter", Settings("U3A0001", "Bay 4", "USB_WiFi"));
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", usbl3);
            Manager();
            WaitFor("USBLink3Added U3A0001 Bay 4");

            // Same serial with a new name: the expected event is a change, not a removal followed
            // by an add.
            File.WriteAllLines(usbl3, Settings("U3A0001", "Bay 7", "USB_WiFi"));
            WaitFor("USBLink3Changed U3A0001 Bay 7 2.10");
        }

        [Fact]
        public void UsbListenerStartedAgainFindsBothKindsAndHearsBroadcasts()
        {
            string usbl3 = Adapter("usbl3.adapter", Settings("U3A0001", "Bay 4", "USB_WiFi"));
            string usbl2 = Adapter("usbl2.adapter", Settings("L2B0002", "Bay 2", "CIL7_USB_Only"));
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", usbl3);
            Environment.SetEnvironmentVariable("CIL7R32_ADAPTER", usbl2);
            USBLink2Manager.CheckLegacyDriversInstalled();
            // The handlers capture round, so each event records the round it fired in. "attached
            // 2" can only come after round becomes 2.
            int round = 1;
            using (var listener = new WvlListenerUsb())
            {
                listener.DeviceAttached += (s, e) => Record("USB-Link2 attached", round.ToString());
                listener.Usbl3DeviceAttached += (s, e) => Record("USB-Link3 attached", round.ToString());
                listener.Usbl3SettingsChangeBroadcastReceived += (s, e) => Record("USB-Link3 changed", round.ToString());
                listener.Start();
                WaitFor("USB-Link2 attached 1");
                WaitFor("USB-Link3 attached 1");

                // USB-Link3 stopped alone; the USB-Link2 adapter detached meanwhile; then started again.
                listener.StopUsbl3(false);
                // The USB-Link2 file vanishes and the 2-second pause passes while the USB-Link3
                // side is stopped. The second Start must still report both kinds.
                File.Delete(usbl2);
                Thread.Sleep(2000);
                // Set before the file is rewritten and before Start, so every attachment from the
                // second start carries 2.
                round = 2;
                File.WriteAllLines(usbl2, Settings("L2B0002", "Bay 2", "CIL7_USB_Only"));
                listener.Start();
                WaitFor("USB-Link2 attached 2");
                WaitFor("USB-Link3 attached 2");
                // Broadcasts are enabled only after both reattach. Rewriting the USB-Link3 file is
                // then expected to raise the settings-change broadcast.
                listener.StartBroadcastListener = true;
                File.WriteAllLines(usbl3, Settings("U3A0001", "Bay 7", "USB_WiFi"));
                WaitFor("USB-Link3 changed 2");
            }
        }

        [Fact]
        public void UsbCommReceivesAtTheOffsetAndReportsASendThatFailed()
        {
            string usbl3 = Adapter("usbl3.adapter", Settings("U3A0001", "Bay 4", "USB_WiFi"));
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", usbl3);
            EventWaitHandle none = null;
            // The client id returned by the connect call is wrapped as a USB-Link3 device. The
            // same id is disconnected at the end, after the comm is disposed.
            var device = new UsbDevice(Rp1210ApiUsbl3.RP1210_ClientConnect(0, 11, "USBWIFISETTINGS", 1000, 1000, 0), true, ref none) { IsUsblink3 = true };
            using (var comm = new WvlCommUsb(device))
            {
                // The serial number request; its reply (success byte and serial) goes after the first 4 bytes.
                byte[] reply = new byte[20];
                Assert.Equal(1, comm.Send(new byte[] { 0x10 }, 0, 1));
                // The 8 bytes are one success byte plus the 7-character serial, written from
                // offset 4. That gives 4 + 8 = 12 bytes to decode, and the first 4 keep their zero
                // values.
                Assert.Equal(8, comm.Receive(reply, 4, 16));
                Assert.Equal("\0\0\0\0\u0001U3A0001", Encoding.ASCII.GetString(reply, 0, 12));

                File.Delete(usbl3);
                // After the adapter file is gone, Send reports 0 bytes sent rather than throwing.
                Assert.Equal(0, comm.Send(new byte[] { 0x10 }, 0, 1));
            }
            Rp1210ApiUsbl3.RP1210_ClientDisconnect(device.RP1210ID);
        }

        [Fact]
        public void FirstAdapterBecomesTheDefaultAndTheSelectionIsSaved()
        {
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", Adapter("usbl3.adapter", Settings("U3A0001", "Bay 4", "USB_WiFi")));
            USBLink2Manager manager = Manager();
            WaitFor("USBLink3Added U3A0001");
            // With no selection saved in the new folder, the first detected adapter becomes the
            // default.
            Assert.True(manager.GetDetectedUsblink3s().Single().IsDefault);
            // A second, unstarted manager reads the selection back from the ini files in the test
            // folder, so the first manager must already have written it.
            Assert.Equal("U3A0001", Manager(false).SelectedUsblink3.SerialNumber);

            // U3Z0009 is not among the detected adapters. The listed U3A0001 is expected to lose
            // its default flag, and a fresh manager is expected to read U3Z0009.
            manager.SelectedUsblink3 = new USBLink2Info { SerialNumber = "U3Z0009", IPAddress = "127.0.0.1" };
            WaitFor("SelectedUSBLink3Changed U3A0001 U3Z0009");
            Assert.False(manager.GetDetectedUsblink3s().Single().IsDefault);
            Assert.Equal("U3Z0009", Manager(false).SelectedUsblink3.SerialNumber);
        }

        [Fact]
        public void InfrastructureProfileKeepsFixedAddressesOnlyWithoutDhcp()
        {
            // This static path is redirected into the test folder before parsing.
            USBLink2Manager.InfrastructureConfigFile = Path.Combine(Dir, "InfrastructureConfig.xml");
            foreach (bool dhcp in new[] { false, true })
            {
                // Concatenating a bool writes "False" or "True" inside the DHCP element.
                File.WriteAllText(USBLink2Manager.InfrastructureConfigFile,
                    "<InfrastructureConfig><NetworkName>Shop</NetworkName><IPAddress>10.1.2.3</IPAddress><SubnetMask>255.0.0.0</SubnetMask>" +
                    "<DefaultGateway>10.0.0.1</DefaultGateway><DHCP>" + dhcp + "</DHCP><Security>wep</Security><KeyIndex>2</KeyIndex>" +
                    "<Key>abc</Key><Frequency>GHz5_0</Frequency></InfrastructureConfig>");
                var info = new USBLink2Info();

                Assert.True(USBLink2Manager.GetInfrastructureConfigurationFromXML(ref info));
                // The lowercase "wep" is expected to map to Security.Wep, and the key index to
                // parse as the short 2.
                Assert.Equal(new object[] { "Shop", Security.Wep, (short)2, "abc", Frequency.GHz5_0, dhcp },
                    new object[] { info.Ssid, info.NetworkAuthentication, info.NetworkKeyIndex, info.NetworkKey, info.Frequency, info.DhcpEnabled });
                Assert.Equal(dhcp ? "" : "10.1.2.3 255.0.0.0 10.0.0.1", (info.IPAddress + " " + info.SubnetMask + " " + info.DefaultGateway).Trim());
            }
        }

        [Fact]
        public void LoadLibrarySettingRoundTrips()
        {
            // Nothing has been written in this test's new folder yet, so the read is expected to
            // give false.
            Assert.False(USBLink2Manager.ReadLoadLibrary());
            USBLink2Manager.WriteLoadLibrary(true);
            Assert.True(USBLink2Manager.ReadLoadLibrary());
            USBLink2Manager.WriteLoadLibrary(false);
            Assert.False(USBLink2Manager.ReadLoadLibrary());
        }

        [Fact]
        public void LegacyDriverFlagsComeFromTheWindowsRp1210List()
        {
            string windir = Environment.GetEnvironmentVariable("WINDIR");
            // Both implementation names in this INI are expected to switch on their matching
            // driver flags.
            File.WriteAllText(Path.Combine(Dir, "RP121032.INI"), "[rp1210support]\napiimplementations=NULN2R32,NEDL3R32\n");
            try
            {
                // WINDIR is process-wide, so it points at the test folder only for this call. The
                // finally restores it even if the call throws.
                Environment.SetEnvironmentVariable("WINDIR", Dir);
                USBLink2Manager.CheckLegacyDriversInstalled();
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINDIR", windir);
            }
            Assert.True(USBLink2Manager.UsbLink2DriversInstalled);
            Assert.True(USBLink2Manager.Edl3DriversInstalled);
        }

        [Fact]
        public void SettingsThatCannotBeReadAreNotTaken()
        {
            // An info with a USB connection type but no attached device is expected to be refused.
            Assert.False(USBLink2Manager.GetWvlConfiguration(new USBLink2Info { ConnectionType = Usblink2ConnectionType.Usb }));

            // Without SERVER_MODE the adapter refuses the configuration session.
            string[] settings = Settings("U3A0001", "Bay 4", "USB_WiFi");
            // The adapter file keeps every setting line except SERVER_MODE.
            string usbl3 = Adapter("usbl3.adapter", settings.Where(line => !line.StartsWith("SERVER_MODE")).ToArray());
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", usbl3);
            USBLink2Manager manager = Manager();
            // No event is expected here, so nothing can be waited for and a fixed pause is used
            // instead.
            Thread.Sleep(2000);
            Assert.Empty(Events);
            Assert.Empty(manager.GetDetectedUsblink3s());

            // Plugged in again with an adapter that answers, it is added.
            File.Delete(usbl3);
            // The pause separates the deletion from the rewrite, so the adapter that now answers
            // is expected to be read again and added.
            Thread.Sleep(1000);
            File.WriteAllLines(usbl3, settings);
            WaitFor("USBLink3Added U3A0001 Bay 4");
        }
    }
}
