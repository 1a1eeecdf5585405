namespace Dorvodor.Rp1210Api
{
    using System.Collections.Generic;
    using System.Text;

    public interface IVendorInfo
    {
        /// <summary>The name in rp121032.ini's APIImplementations, which names the INI and the driver.</summary>
        string BaseName { get; }

        string DllFilename { get; }

        string Name { get; }

        /// <summary>Microseconds per tick of the driver's message timestamps.</summary>
        int TimestampWeight { get; }

        IList<IDeviceInfo> Devices { get; }

        IList<ProtocolInfo> Protocols { get; }
    }

    /// <summary>
    /// One RP1210 vendor as its INI in the Windows folder describes it: [VendorInformation], then the
    /// [DeviceInformationN] and [ProtocolInformationN] sections that it lists.
    /// </summary>
    public class VendorInfo : IVendorInfo
    {
        private const string Rp1210Ini = "rp121032.ini";

        public string BaseName { get; private set; }

        public string DllFilename { get; private set; }

        public string Name { get; private set; }

        public int TimestampWeight { get; private set; }

        public IList<IDeviceInfo> Devices { get; } = new List<IDeviceInfo>();

        public IList<ProtocolInfo> Protocols { get; } = new List<ProtocolInfo>();

        /// <summary>
        /// The vendors of rp121032.ini's [RP1210Support] APIImplementations, in its order; a vendor
        /// without its INI is left out.
        /// </summary>
        public static IVendorInfo[] ReadAllVendorInfo()
        {
            List<IVendorInfo> vendors = new List<IVendorInfo>();
            foreach (string baseName in ReadList("RP1210Support", "APIImplementations", Rp1210Ini))
            {
                string ini = baseName + ".ini";
                VendorInfo vendor = new VendorInfo
                {
                    BaseName = baseName,
                    DllFilename = baseName + ".dll",
                    Name = ReadString("VendorInformation", "Name", ini),
                    TimestampWeight = ReadInt("VendorInformation", "TimestampWeight", ini, "1000"),
                };
                if (vendor.Name.Length == 0)
                {
                    continue;
                }

                foreach (string device in ReadList("VendorInformation", "Devices", ini))
                {
                    vendor.Devices.Add(new DeviceInfo("DeviceInformation" + device, ini));
                }

                foreach (string protocol in ReadList("VendorInformation", "Protocols", ini))
                {
                    vendor.Protocols.Add(new ProtocolInfo("ProtocolInformation" + protocol, ini));
                }

                vendors.Add(vendor);
            }

            return vendors.ToArray();
        }

        internal static string ReadString(string section, string key, string ini, string defaultValue = "")
        {
            StringBuilder value = new StringBuilder(4096);
            NativeMethods.GetPrivateProfileString(section, key, defaultValue, value, (uint)value.Capacity, ini);
            return value.ToString().Trim();
        }

        /// <summary>An integer value; 0 when it is not one.</summary>
        internal static int ReadInt(string section, string key, string ini, string defaultValue = "")
        {
            int.TryParse(ReadString(section, key, ini, defaultValue), out int value);
            return value;
        }

        /// <summary>A comma separated value, such as "1,2,3".</summary>
        internal static IEnumerable<string> ReadList(string section, string key, string ini)
        {
            foreach (string item in ReadString(section, key, ini).Split(','))
            {
                if (item.Trim().Length > 0)
                {
                    yield return item.Trim();
                }
            }
        }
    }

    /// <summary>
    /// A [ProtocolInformationN] section: the protocol string to connect with and the ids of the
    /// devices that support it.
    /// </summary>
    public class ProtocolInfo
    {
        internal ProtocolInfo(string section, string ini)
        {
            this.ConnectString = VendorInfo.ReadString(section, "ProtocolString", ini);
            foreach (string device in VendorInfo.ReadList(section, "Devices", ini))
            {
                short.TryParse(device, out short id);
                this.Devices.Add(id);
            }
        }

        public string ConnectString { get; private set; }

        public IList<short> Devices { get; } = new List<short>();
    }
}
