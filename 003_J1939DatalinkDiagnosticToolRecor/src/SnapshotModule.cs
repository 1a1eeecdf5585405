using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Recording
{
    /// <summary>
    /// One recorded module: its identity from the address claim and its samples keyed by
    /// DateTime ticks.
    /// </summary>
    public class SnapshotModule
    {
        public SnapshotModule(uint sourceAddress, string moduleDescription, uint channel)
        {
            this.SourceAddress = sourceAddress;
            this.ModuleDescription = moduleDescription;
            this.Channel = channel;
            this.ModuleData = new Dictionary<long, SnapshotModuleData>();
        }

        /// <summary>
        /// The channel in the high bits, the source address in the low byte; the module column of
        /// the module statistics section.
        /// </summary>
        public uint Id
        {
            get { return (this.Channel << 8) | this.SourceAddress; }
        }
        public uint SourceAddress { get; private set; }
        public uint Channel { get; private set; }
        public string ModuleDescription { get; private set; }
        public string Manufacturer { get; set; }
        public string IndustryGroup { get; set; }
        public uint SerialNumber { get; set; }
        public bool ArbitraryAddressCapable { get; set; }
        public string ClaimAddressFirstTimeStamp { get; set; }
        public string ClaimAddressCurrentTimeStamp { get; set; }
        public double ClaimAddressTimestampDeltaInSeconds { get; set; }
        public bool? DetailsShown { get; set; } = false;
        public bool UpdateNeeded { get; set; }
        public ulong MessageTimeStampDelta { get; set; }
        public string LastTimeStamp { get; set; }
        public bool IsCommunicating { get; set; }
        public Dictionary<long, SnapshotModuleData> ModuleData { get; set; }

        /// <summary>
        /// Takes the values of a played back sample; UpdateNeeded tells whether the communicating
        /// state changed with it.
        /// </summary>
        public void UpdateTimeStampItems(SnapshotModuleData moduleData)
        {
            this.UpdateNeeded = this.IsCommunicating != moduleData.IsCommunicating;
            this.IsCommunicating = moduleData.IsCommunicating;
            this.MessageTimeStampDelta = moduleData.MessageTimeStampDelta;
            this.LastTimeStamp = moduleData.LastTimeStamp;
        }
    }
}
