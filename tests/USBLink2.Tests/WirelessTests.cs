/*
 * Tests wireless detection against an external process started on adapter files, against raw UDP
 * beacons sent from the test, and against a bare TCP listener. The checks cover adding adapters,
 * rereading them when their tattle tale changes, and dropping them when they fall silent or a
 * timeout is forced. They also check that malformed beacons and adapters that never answer are
 * ignored, and that a forced timeout on the owner's thread does not hang. Dispose kills the
 * process before the base class deletes the files it serves.
 */
using Dorvodor.USBLink2.Hardware;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace USBLink2.Tests
{
    /// <summary>
    /// Wireless adapters: beacons on UDP port 9297, settings over TCP port 1717, both from the
    /// wireless stand-in (stubs/bin/usblink-wireless) running on adapter files at this machine's
    /// loopback address.
    /// </summary>
    public class WirelessTests : AdapterTestBase
    {
        private static readonly string ThisMachine = IPAddress.Loopback.ToString();
        private Process standIn;

        public override void Dispose()
        {
            // This is null in tests that never start the process.
            if (this.standIn != null)
            {
                // The process is killed and waited for before base.Dispose deletes the folder
                // holding its adapter files.
                this.standIn.Kill();
                this.standIn.WaitForExit();
            }
            base.Dispose();
        }

        private void StartStandIn(params string[] adapterFiles)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it finds one containing
            // stubs/bin/usblink-wireless.
            while (!File.Exists(Path.Combine(dir, "stubs", "bin", "usblink-wireless")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            // Each path is quoted so that a path with spaces stays a single argument.
            var start = new ProcessStartInfo(Path.Combine(dir, "stubs", "bin", "usblink-wireless"), string.Join(" ", adapterFiles.Select(f => "\"" + f + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            this.standIn = Process.Start(start);
        }

        /// <summary>
        /// Files given PROTOCOL_VERSION=2 are expected to appear as USB-Link3s, and those without
        /// it as USB-Link2s. TATTLE_TALE defaults to "1".
        /// </summary>
        private string Wireless(string serial, string name, string protocolVersion = null, string tattleTale = "1")
        {
            var lines = Settings(serial, name, "USB_WiFi", ThisMachine).Concat(new[] { "TATTLE_TALE=" + tattleTale });
            if (protocolVersion != null)
                lines = lines.Concat(new[] { "PROTOCOL_VERSION=" + protocolVersion });
            return Adapter(serial + ".adapter", lines.ToArray());
        }

        private static void Beacon(params string[] fields)
        {
            using (var udp = new UdpClient())
            {
                byte[] beacon = Encoding.ASCII.GetBytes(string.Join("\x01", fields));
                udp.Send(beacon, beacon.Length, ThisMachine, 9297);
            }
        }

        [Fact]
        public void BeaconingAdaptersAreListedWithTheirSettingsReadOverTcp()
        {
            // The manager is started before the process, so its listeners are already running.
            USBLink2Manager manager = Manager();
            StartStandIn(Wireless("W2C0003", "Bay 6"), Wireless("W3D0004", "Bay 8", "2"));

            WaitFor("USBLink2Added W2C0003 Bay 6 2.10");
            WaitFor("USBLink3Added W3D0004 Bay 8 2.10");
            USBLink2Info usbl3 = manager.GetDetectedUsblink3s().Single();
            // Every expected value comes from Settings with ThisMachine as the IP address.
            Assert.Equal(new object[] { Usblink2ConnectionType.Wireless, ThisMachine, "ShopNetwork", OperatingMode.Infrastructure, WvlServerMode.Idle, "secret", (short)1 },
                new object[] { usbl3.ConnectionType, usbl3.IPAddress, usbl3.Ssid, usbl3.OperatingMode, usbl3.ServerMode, usbl3.NetworkKey, usbl3.NetworkKeyIndex });
            Assert.Equal("W2C0003", manager.GetDetectedUsblink2s().Single().SerialNumber);
        }

        [Fact]
        public void ChangedTattleTaleRereadsTheSettings()
        {
            Manager();
            string adapter = Wireless("W3D0004", "Bay 8", "2");
            StartStandIn(adapter);
            WaitFor("USBLink3Added W3D0004 Bay 8");

            // The name changes and TATTLE_TALE goes from 1 to 2. The raised tattle tale is
            // expected to trigger the reread.
            File.WriteAllLines(adapter, Settings("W3D0004", "Bay 9", "USB_WiFi", ThisMachine).Concat(new[] { "TATTLE_TALE=2", "PROTOCOL_VERSION=2" }));
            WaitFor("USBLink3Changed W3D0004 Bay 9");
        }

        [Fact]
        public void SilentAdapterIsDroppedAndAForcedTimeoutDropsAtOnce()
        {
            USBLink2Manager manager = Manager();
            string usbl2 = Wireless("W2C0003", "Bay 6");
            StartStandIn(usbl2, Wireless("W3D0004", "Bay 8", "2"));
            WaitFor("USBLink2Added W2C0003");
            WaitFor("USBLink3Added W3D0004");

            // W2C0003 falls silent from this point, and the stopwatch times how long it takes to
            // be dropped.
            File.Delete(usbl2);
            Stopwatch silent = Stopwatch.StartNew();
            manager.ForceWirelessWvlTimeout(manager.GetDetectedUsblink3s().Single());
            // This is checked without waiting, so the forced removal must be recorded before
            // ForceWirelessWvlTimeout returns.
            Assert.Contains(Events, e => e.StartsWith("USBLink3Removed W3D0004"));

            WaitFor("USBLink2Removed W2C0003");
            // The silent adapter is expected to drop only through the timeout, between 8.5 and
            // 12.5 seconds after its file was deleted.
            Assert.InRange(silent.Elapsed.TotalSeconds, 8.5, 12.5);
        }

        [Fact]
        public void ForcedTimeoutOnTheOwnersThreadWhileABeaconAddsAnAdapterDoesNotHang()
        {
            var done = new ManualResetEvent(false);
            var gui = new Thread(() =>
            {
                var owner = new Control();
                // Reading Handle creates the control's handle on this thread, which makes this
                // thread the manager's owner.
                IntPtr handle = owner.Handle;
                USBLink2Manager manager = Manager(true, owner);
                StartStandIn(Wireless("W2C0003", "Bay 6"));
                var other = new USBLink2Info { SerialNumber = "W9Z0009" };
                DateTime end = DateTime.UtcNow.AddSeconds(15);
                // Loops until the adapter is added or 15 seconds pass. DoEvents serves this
                // thread's messages between forced timeouts for a serial that is never listed.
                while (!Events.Any(e => e.StartsWith("USBLink2Added W2C0003")) && DateTime.UtcNow < end)
                {
                    Application.DoEvents();
                    manager.ForceWirelessWvlTimeout(other);
                }
                done.Set();
            }) { IsBackground = true };
            gui.Start();

            // If the loop blocks, done is never set and the 20-second wait fails. The next
            // assertion then shows the add really happened and the 15-second limit did not end the
            // loop.
            Assert.True(done.WaitOne(20000), "The owner's thread hangs");
            Assert.Contains(Events, e => e.StartsWith("USBLink2Added W2C0003"));
        }

        [Fact]
        public void TcpTimeoutSetBeforeConnectIsUsed()
        {
            var server = new TcpListener(IPAddress.Loopback, 1717);
            // ReuseAddress is set before Start so the bind can succeed while earlier connections
            // on port 1717 are still closing.
            server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            server.Start();
            using (var comm = new WvlCommTcp(ThisMachine))
            {
                // The timeout is set before Connect. The server accepts but never sends, so
                // Receive returns 0 after about 300 ms, checked against the 200–800 ms window.
                comm.ReceiveTimeout = 300;
                comm.Connect();
                Stopwatch wait = Stopwatch.StartNew();
                Assert.Equal(0, comm.Receive(new byte[16], 0, 16));
                Assert.InRange(wait.ElapsedMilliseconds, 200, 800);
            }
            server.Stop();
        }

        [Fact]
        public void BadBeaconsAndAdaptersThatDoNotAnswerAreIgnored()
        {
            USBLink2Manager manager = Manager();
            // Nothing answers on port 1717 yet.
            for (int i = 0; i < 10; i++)
            {
                // Ten beacons over about 2 seconds for an adapter whose settings cannot be read.
                // B4 must never be listed.
                Beacon(ThisMachine, "B4", "Silent", "1", "Idle");
                Thread.Sleep(200);
            }
            StartStandIn(Wireless("W2C0003", "Bay 6"));
            WaitFor("USBLink2Added W2C0003");

            // Four fields, an octet above 255 and the server mode "Sleeping": each of these
            // beacons is expected to be ignored.
            Beacon(ThisMachine, "B1", "Four fields", "1");
            Beacon("300.1.2.3", "B2", "Bad address", "1", "Idle");
            Beacon(ThisMachine, "B3", "Unknown mode", "1", "Sleeping");
            // A new tattle tale for the listed adapter: once it is read again, the beacons before it were handled.
            Beacon(ThisMachine, "W2C0003", "Bay 6", "2", "Idle");
            WaitFor("USBLink2Changed W2C0003");

            // Every recorded event contains " W2C0003 ", so B1 to B4 produced no event at all.
            Assert.All(Events, e => Assert.Contains(" W2C0003 ", e));
            Assert.Equal("W2C0003", manager.GetDetectedUsblink2s().Single().SerialNumber);
            Assert.Empty(manager.GetDetectedUsblink3s());
        }
    }
}
