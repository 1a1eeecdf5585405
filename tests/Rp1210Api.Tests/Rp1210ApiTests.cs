/*
 * Runs RP1210 vendor discovery and driver calls through VendorInfo and Implementation, with the
 * driver's replies set by lines in a text adapter file. The constructor writes rp121032.ini and a
 * vendor INI into a fresh temporary folder, points WINDIR at that folder and CULN3R32_ADAPTER at
 * the adapter file. Dispose restores WINDIR, clears the adapter variable and deletes the folder.
 * Tests write MESSAGE, SPEED, BATTERY, CONFIG and BUSSTAT lines before or during the calls, then
 * check the return codes and buffer contents.
 */
using Dorvodor.Rp1210Api;
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Rp1210Api.Tests
{
    /// <summary>
    /// The calls that the J1939 tool's Rp1210Service makes, through VendorInfo and Implementation, on
    /// the driver stand-in libCULN3R32.so with INIs in a temporary Windows folder and an adapter file
    /// beside them. The environment and the driver are the process's, so the tests share one class.
    /// </summary>
    public class Rp1210ApiTests : IDisposable
    {
        /// <summary>
        /// Device 1 has channel counts and device 7 has none, and only J1939 lists device 7; the
        /// first test checks each of these.
        /// </summary>
        private const string VendorIni =
            "[VendorInformation]\nName=Test Vendor\nTimestampWeight=500\nDevices=1,2\nProtocols=1,2\n" +
            "[DeviceInformation1]\nDeviceID=1\nDeviceDescription=USB-Link 3, USB\nMultiJ1939Channels=2\nMultiCANChannels=3\n" +
            "[DeviceInformation2]\nDeviceID=7\nDeviceDescription=Bluetooth\n" +
            "[ProtocolInformation1]\nProtocolString=J1939\nDevices=1,7\n" +
            "[ProtocolInformation2]\nProtocolString=CAN\nDevices=1\n";

        /// <summary>
        /// Saved so Dispose can restore this process-wide variable.
        /// </summary>
        private readonly string oldWindir = Environment.GetEnvironmentVariable("WINDIR");
        private readonly string windir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string adapter;

        public Rp1210ApiTests()
        {
            Directory.CreateDirectory(this.windir);
            this.adapter = Path.Combine(this.windir, "adapter.txt");
            // Two implementations are listed, but only CULN3R32 gets an INI file.
            File.WriteAllText(Path.Combine(this.windir, "rp121032.ini"), "[RP1210Support]\nAPIImplementations=CULN3R32, NOINI32\n");
            File.WriteAllText(Path.Combine(this.windir, "CULN3R32.ini"), VendorIni);
            Environment.SetEnvironmentVariable("WINDIR", this.windir);
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", this.adapter);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDIR", this.oldWindir);
            // Setting null removes the variable.
            Environment.SetEnvironmentVariable("CULN3R32_ADAPTER", null);
            Directory.Delete(this.windir, true);
        }

        private static IVendorInfo Vendor()
        {
            // Single throws unless exactly one vendor is read.
            return VendorInfo.ReadAllVendorInfo().Single();
        }

        private static short Connect(Implementation implementation, string protocol)
        {
            // Connects to the first listed device, ConnectID 1, with the remaining arguments zero.
            return implementation.ClientConnect(IntPtr.Zero, Vendor().Devices[0].ConnectID, protocol, 0, 0, 0);
        }

        [Fact]
        public void ReadAllVendorInfoListsTheVendorsWithTheirDevicesProtocolsAndChannels()
        {
            // NOINI32 has no INI, so only CULN3R32 is listed.
            IVendorInfo vendor = Vendor();

            Assert.Equal("CULN3R32", vendor.BaseName);
            Assert.Equal("CULN3R32.dll", vendor.DllFilename);
            Assert.Equal(500, vendor.TimestampWeight);
            Assert.Equal(new short[] { 1, 7 }, vendor.Devices.Select(d => d.ConnectID));
            Assert.Contains("USB-Link 3", ((DeviceInfo)vendor.Devices[0]).Description);
            // Channel counts come from device 1's MultiJ1939Channels and MultiCANChannels entries.
            Assert.Equal(new[] { "J1939:2", "CAN:3" }, vendor.Devices[0].MultiChannelProtocols.Select(p => p.Protocol + ":" + p.NumberOfChannels));
            Assert.Empty(vendor.Devices[1].MultiChannelProtocols);
            Assert.Equal(new[] { "J1939", "CAN" }, vendor.Protocols.Select(p => p.ConnectString));
            // J1939's device list includes 7; CAN's lists only 1.
            Assert.True(vendor.Protocols[0].Devices.Contains(vendor.Devices[1].ConnectID));
            Assert.False(vendor.Protocols[1].Devices.Contains(vendor.Devices[1].ConnectID));
        }

        [Fact]
        public void AJ1939ClientReadsTheAdaptersMessagesInOrderSendsAndReadsTheSpeedAndBattery()
        {
            File.WriteAllText(this.adapter,
                "# two messages on the bus\nMESSAGE=1000 0xEE00 6 0x00 0xFF 0102030405060708\nSPEED=250000\n" +
                "MESSAGE=0x12345678 0xFEF1 3 0x17 0xFF aaBBcc\nBATTERY=12.6\n");
            using (Implementation implementation = new Implementation(Vendor().DllFilename))
            {
                short can = Connect(implementation, "CAN:Baud=Auto");
                // Client ids fall in 0..127; values of 128 or more are error codes, as the last
                // test shows.
                Assert.InRange(can, (short)0, (short)127);
                Assert.Equal(0, implementation.GetHardwareStatus(can, new byte[18], 0));
                Assert.Equal(0, implementation.ClientDisconnect(can));

                short client = Connect(implementation, "J1939:Baud=Auto,Channel=1");
                Assert.InRange(client, (short)0, (short)127);
                byte[] buffer = new byte[255];
                // 18 bytes: the timestamp 1000 as 00 00 03 E8, the three bytes of 0xEE00 low byte
                // first, then 6, 0x00 and 0xFF, then the eight data bytes.
                Assert.Equal(18, implementation.ReadMessage(client, ref buffer, 0));
                Assert.Equal(new byte[] { 0, 0, 0x03, 0xE8, 0x00, 0xEE, 0x00, 6, 0x00, 0xFF, 1, 2, 3, 4, 5, 6, 7, 8 }, buffer.Take(18));
                // The same layout with three data bytes; the hex text "aaBBcc" is read regardless
                // of letter case.
                Assert.Equal(13, implementation.ReadMessage(client, ref buffer, 0));
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78, 0xF1, 0xFE, 0x00, 3, 0x17, 0xFF, 0xAA, 0xBB, 0xCC }, buffer.Take(13));
                // Returns 0 once both MESSAGE lines are read; the SPEED and BATTERY lines yield no
                // messages.
                Assert.Equal(0, implementation.ReadMessage(client, ref buffer, 0));

                Assert.Equal(0, implementation.SendMessage(client, new byte[] { 0x00, 0xEA, 0x00, 0x06, 0xF9, 0xFF, 0x00, 0xEE, 0x00 }, 0, 1));

                byte[] speed = new byte[17];
                // Command 45 returns the SPEED value as ASCII, with the trailing zero bytes
                // trimmed.
                Assert.Equal(0, implementation.SendCommand(45, client, speed));
                Assert.Equal("250000", Encoding.ASCII.GetString(speed).Trim(default(char)));
                byte[] battery = new byte[17];
                // The first two bytes are set on input; the reply then overwrites the buffer with
                // the BATTERY text.
                battery[0] = 4;
                battery[1] = 3;
                Assert.Equal(0, implementation.SendCommand(14, client, battery));
                Assert.Equal("12.6", Encoding.ASCII.GetString(battery).Trim(default(char)));

                Assert.Equal(0, implementation.ClientDisconnect(client));
            }
        }

        [Fact]
        public void CableIdAndBusStatisticsComeFromTheAdapterAndClearingZeroesThem()
        {
            // Parameter 7's count is a format slot, written first as 10 and later as 15.
            string file = "CONFIG=0x010000 2\nCONFIG=0x010001 0x1A2B\nCONFIG=0x010002 20240115\nCONFIG=0x010003 0xBEEF\n" +
                "BUSSTAT=7 {0}\nBUSSTAT=80 25\nBUSSTAT=96 2500\n";
            File.WriteAllText(this.adapter, string.Format(file, 10));
            using (Implementation implementation = new Implementation(Vendor().DllFilename))
            {
                // A "NULL" protocol connection is enough to read the CONFIG values.
                short nullClient = Connect(implementation, "NULL");
                ConfigItem[] cable = Enumerable.Range(0x010000, 4).Select(p => new ConfigItem { Parameter = (uint)p }).ToArray();
                Assert.Equal(0, implementation.GetConfigs(nullClient, cable));
                Assert.Equal(new uint[] { 2, 0x1A2B, 20240115, 0xBEEF }, cable.Select(c => c.Value));
                // A parameter with no CONFIG line returns a nonzero code.
                Assert.NotEqual(0, implementation.GetConfigs(nullClient, new[] { new ConfigItem { Parameter = 0x010004 } }));
                implementation.ClientDisconnect(nullClient);

                short client = Connect(implementation, "J1939:Baud=Auto,Channel=1");
                BusStatsParamId[] ids = { BusStatsParamId.TOTAL_CAN_ERRORS, BusStatsParamId.TOTAL_BUSLOAD, BusStatsParamId.CAN_HBUS_VOLTS, BusStatsParamId.ACK_ERRORS };
                ConfigItem[] stats = ids.Select(id => new ConfigItem { Parameter = (uint)id }).ToArray();
                Assert.Equal(0, implementation.GetBusStats(client, stats));
                // The parameter with no BUSSTAT line reads 0.
                Assert.Equal(new uint[] { 10, 25, 2500, 0 }, stats.Select(s => s.Value));

                // Clearing resets the first count; the other statistics keep their values.
                Assert.Equal(0, implementation.ClearBusStats(client, new[] { new ConfigItem { Parameter = (uint)BusStatsParamId.TotalErrsTxRx } }));
                Assert.Equal(0, implementation.GetBusStats(client, stats));
                Assert.Equal(new uint[] { 0, 25, 2500, 0 }, stats.Select(s => s.Value));

                // After the clear the count grows from zero as the adapter counts on.
                File.WriteAllText(this.adapter, string.Format(file, 15));
                // The adapter now reports 15 against the 10 seen at the clear, so the read gives
                // 15 - 10 = 5.
                implementation.GetBusStats(client, stats);
                Assert.Equal(5u, stats[0].Value);
                implementation.ClientDisconnect(client);
            }
        }

        [Fact]
        public void WithoutTheAdapterConnectFailsWithAnExplainedCodeAndALostAdapterFailsReads()
        {
            using (Implementation implementation = new Implementation(Vendor().DllFilename))
            {
                short code = Connect(implementation, "J1939:Baud=Auto,Channel=1");
                // With no adapter file, Connect returns a code of 128 or more, and GetErrorMsg
                // turns that code into text.
                Assert.True(code >= 128);
                StringBuilder text = new StringBuilder(255);
                implementation.GetErrorMsg(code, text);
                Assert.Contains("not connected", text.ToString());

                File.WriteAllText(this.adapter, "MESSAGE=1 0xF004 3 0 0xFF 00\n");
                short client = Connect(implementation, "J1939:Baud=Auto,Channel=1");
                // Deleting the file after connecting makes the next read return -142.
                File.Delete(this.adapter);
                byte[] buffer = new byte[255];
                Assert.Equal(-142, implementation.ReadMessage(client, ref buffer, 0));
                implementation.ClientDisconnect(client);
            }
        }
    }
}
