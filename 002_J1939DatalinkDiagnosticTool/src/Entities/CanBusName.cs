/*
 * Splits a 64-bit J1939 NAME into its fields each time RawData is set. Until then the field holds
 * ulong.MaxValue, but the parsed properties keep their defaults, and IndustryGroup and the other
 * objects stay null.
 */
namespace J1939DatalinkDiagnosticTool.Entities
{
    public class CanBusName
    {
        private ulong rawData = ulong.MaxValue;

        public ulong RawData
        {
            get => rawData;
            set
            {
                rawData = value;
                PopulateNameItems(value);
            }
        }

        public bool ArbitraryAddressCapable { get; private set; }

        public IndustryGroup IndustryGroup { get; private set; }

        public uint VehicleSystemInstance { get; private set; }

        public VehicleSystem VehicleSystem { get; private set; }

        public VehicleFunction Function { get; private set; }

        public uint FunctionInstance { get; private set; }

        public uint EcuInstance { get; private set; }

        public J1939Manufacturer Manufacturer { get; private set; }

        public uint SerialNumber { get; private set; }

        /// <summary>
        /// Bits read here, high to low: 63 address capable, 60–62 industry group, 56–59 system
        /// instance, 49–55 vehicle system, 40–47 function, 35–39 function instance, 32–34 ECU
        /// instance, 21–31 manufacturer, 0–20 serial. Bit 48 is not read. For example,
        /// 0x8000000000000000 sets only ArbitraryAddressCapable.
        /// </summary>
        private void PopulateNameItems(ulong value)
        {
            this.ArbitraryAddressCapable = ((value >> 63) & 0x1) == 1;
            // Must run before VehicleSystem is built, since that object copies the group id.
            PopulateIndustryGroup(value);
            this.SerialNumber = (uint)(value & 0x1fffff);
            this.EcuInstance = (uint)((value >> 32) & 0x7);
            this.FunctionInstance = (uint)((value >> 35) & 0x1f);
            this.VehicleSystem = new VehicleSystem();
            this.VehicleSystem.IndustryGroupId = this.IndustryGroup.GroupId;
            this.VehicleSystem.VehicleSystemId = (byte)((value >> 49) & 0x7f);
            this.VehicleSystemInstance = (uint)((value >> 56) & 0xf);
            this.Function = new VehicleFunction();
            this.Function.FunctionId = (byte)((value >> 40) & 0xff);
            this.Manufacturer = new J1939Manufacturer();
            this.Manufacturer.ManufacturerId = (uint)((value >> 21) & 0x7ff);
        }

        private void PopulateIndustryGroup(ulong value)
        {
            // The IndustryGroup object is reused across sets, while VehicleSystem, Function and
            // Manufacturer are replaced each time.
            if (this.IndustryGroup == null)
            {
                this.IndustryGroup = new IndustryGroup();
            }

            this.IndustryGroup.GroupId = (byte)((value >> 60) & 0x7);
        }
    }
}
