namespace Dorvodor.Rp1210Api
{
    using System.Collections.Generic;

    public interface IDeviceInfo
    {
        /// <summary>The RP1210 device id that ClientConnect takes.</summary>
        short ConnectID { get; }

        string Description { get; }

        /// <summary>The protocols that the device offers on more than one channel.</summary>
        IList<MultiChannelProtocol> MultiChannelProtocols { get; }
    }

    /// <summary>
    /// A [DeviceInformationN] section of a vendor's INI.
    /// </summary>
    public class DeviceInfo : IDeviceInfo
    {
        internal DeviceInfo(string section, string ini)
        {
            this.ConnectID = (short)VendorInfo.ReadInt(section, "DeviceID", ini);
            this.Description = VendorInfo.ReadString(section, "DeviceDescription", ini);
            this.AddChannels("J1939", VendorInfo.ReadString(section, "MultiJ1939Channels", ini));
            this.AddChannels("CAN", VendorInfo.ReadString(section, "MultiCANChannels", ini));
        }

        public short ConnectID { get; private set; }

        public string Description { get; private set; }

        public IList<MultiChannelProtocol> MultiChannelProtocols { get; } = new List<MultiChannelProtocol>();

        private void AddChannels(string protocol, string channels)
        {
            if (int.TryParse(channels, out int count))
            {
                this.MultiChannelProtocols.Add(new MultiChannelProtocol(protocol, count));
            }
        }
    }

    /// <summary>
    /// A protocol and how many channels of it a device has (the INI's MultiJ1939Channels and
    /// MultiCANChannels).
    /// </summary>
    public struct MultiChannelProtocol
    {
        public MultiChannelProtocol(string protocol, int numberOfChannels)
        {
            this.Protocol = protocol;
            this.NumberOfChannels = numberOfChannels;
        }

        public string Protocol { get; }

        public int NumberOfChannels { get; }
    }
}
