/*
 * Gives each test its own temporary folder for adapter files and the manager's ini files, and
 * records the manager's events as text in a locked list. The constructor points XDG_DATA_HOME and
 * the manager's static ini paths into that folder before a test creates any manager. Manager wires
 * every event to Record, and WaitFor blocks on the same list with Monitor until a matching line
 * appears. Dispose releases the managers and clears both adapter variables, then deletes the
 * folder.
 */
using Dorvodor.USBLink2.Hardware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The listeners bind fixed ports and the adapter files are named by environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBLink2.Tests
{
    /// <summary>
    /// Each test gets a temporary folder for its adapter files and for the ConnectUtility.ini files
    /// that USBLink2Manager writes, and records the manager's events as text.
    /// </summary>
    public abstract class AdapterTestBase : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder named by a
        /// 32-digit hex Guid.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "usblink2-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> events = new List<string>();
        private readonly List<USBLink2Manager> managers = new List<USBLink2Manager>();
        /// <summary>
        /// This is the default owner for managers. It belongs to the thread that constructs the
        /// test.
        /// </summary>
        private readonly Control owner = new Control();

        protected AdapterTestBase()
        {
            Directory.CreateDirectory(this.Dir);
            // The environment is process-wide, which is part of why parallel runs are disabled
            // above.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.Dir);
            // These paths are static, so they point at the current test's folder until the next
            // test's constructor replaces them.
            USBLink2Manager.Wvl2ExplorerIni = Path.Combine(this.Dir, "INLINE7.ini");
            USBLink2Manager.Usbl3ExplorerIni = Path.Combine(this.Dir, "USB-Link 3.ini");
        }

        public virtual void Dispose()
        {
            // The managers are disposed while the folder still exists, before the recursive delete
            // below.
            foreach (USBLink2Manager manager in this.managers)
                manager.Dispose();
            // Tests that attach USB adapters set these variables, so clearing them keeps the next
            // test from seeing those adapters.
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", null);
            Environment.SetEnvironmentVariable("CIL7R32_ADAPTER", null);
            this.owner.Dispose();
            Directory.Delete(this.Dir, true);
        }

        /// <summary>
        /// Writes an adapter file (KEY=VALUE lines) and returns its path.
        /// </summary>
        protected string Adapter(string name, params string[] lines)
        {
            string path = Path.Combine(this.Dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// FIRMWARE_VERSION is fixed at 2.10, which is why expected events end in "2.10". The ip
        /// argument fills IP_ADDRESS, DEFAULT_GATEWAY and MICRO_AP_IP_ADDRESS.
        /// </summary>
        protected static string[] Settings(string serial, string name, string deviceType, string ip = "127.0.0.1")
        {
            return new[]
            {
                "SERIAL_NUMBER=" + serial, "STATION_NAME=" + name, "FIRMWARE_VERSION=2.10", "WARRANTY_DATE=2025-03-01",
                "SERVER_MODE=Idle", "DEVICE_TYPE=" + deviceType, "CABLE_ID=Model_Deutsch9Pin", "WIRELESS_MODE=WirelessMode80211bgn",
                "MAC_ADDRESS=00:1B:2C:3D:4E:5F", "OPERATING_MODE=Infrastructure", "FREQUENCY=GHz2_4", "IP_ADDRESS=" + ip,
                "SUBNET_MASK=255.255.255.0", "DEFAULT_GATEWAY=" + ip, "DHCP=0", "SSID=ShopNetwork", "SECURITY=Wpa",
                "NETWORK_KEY_INDEX=1", "NETWORK_KEY=secret", "MICRO_AP_IP_ADDRESS=" + ip, "DEFAULT_NAME=Adapter-" + serial,
            };
        }

        /// <summary>
        /// A manager owned by a control on this thread, with every event recorded as
        /// "Event serial name firmware".
        /// </summary>
        protected USBLink2Manager Manager(bool start = true, Control owner = null)
        {
            var manager = new USBLink2Manager(owner ?? this.owner);
            // Tracked here so Dispose releases the manager even when the test fails.
            this.managers.Add(manager);
            manager.USBLink2Added += (s, e) => this.Record("USBLink2Added", e.USBLink2Info);
            manager.USBLink2Removed += (s, e) => this.Record("USBLink2Removed", e.USBLink2Info);
            manager.USBLink2Changed += (s, e) => this.Record("USBLink2Changed", e.USBLink2Info);
            manager.USBLink3Added += (s, e) => this.Record("USBLink3Added", e.USBLink2Info);
            manager.USBLink3Removed += (s, e) => this.Record("USBLink3Removed", e.USBLink2Info);
            manager.USBLink3Changed += (s, e) => this.Record("USBLink3Changed", e.USBLink2Info);
            // This records the old and new serials, for example "SelectedUSBLink3Changed U3A0001
            // U3Z0009".
            manager.SelectedUSBLink3Changed += (s, e) => this.Record("SelectedUSBLink3Changed", e.OldSelectedWvl.SerialNumber + " " + e.NewSelectedWvl.SerialNumber);
            // With start false, the manager is only constructed. Tests use such a manager to read
            // the saved selection.
            if (start)
                manager.Start();
            return manager;
        }

        private void Record(string name, USBLink2Info info)
        {
            // This produces, for example, "USBLink3Added U3A0001 Bay 4 2.10". Because names
            // contain spaces, WaitFor matches on prefixes.
            this.Record(name, info.SerialNumber + " " + info.Name + " " + info.FirmwareVersion);
        }

        protected void Record(string name, string text)
        {
            // Event handlers may run on other threads, so every access to the list holds its lock.
            lock (this.events)
            {
                this.events.Add(name + " " + text);
                // This wakes any WaitFor blocked in Monitor.Wait so it rechecks the list.
                Monitor.PulseAll(this.events);
            }
        }

        /// <summary>
        /// Waits until an event starting with the text has been recorded.
        /// </summary>
        protected void WaitFor(string text, int milliseconds = 15000)
        {
            // The deadline is fixed once, so repeated wake-ups never extend the total wait.
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (this.events)
            {
                // Any event recorded earlier counts. Waiting for one that already happened
                // therefore returns at once.
                while (!this.events.Any(e => e.StartsWith(text, StringComparison.Ordinal)))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    // Once the deadline has passed, the test fails and the message lists every
                    // event recorded so far.
                    Assert.True(left > TimeSpan.Zero, "No event \"" + text + "\" in: " + string.Join("; ", this.events));
                    // Wait releases the lock so Record can add. It returns on a pulse or at the
                    // deadline, and the loop then checks again.
                    Monitor.Wait(this.events, left);
                }
            }
        }

        protected string[] Events
        {
            // Returns a copy made under the lock, so callers can enumerate it while handlers keep
            // adding.
            get { lock (this.events) return this.events.ToArray(); }
        }
    }
}
