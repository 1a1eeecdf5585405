/*
 * Turns a cable family code into a set of supported-protocol flags. Setting CableFamily stores the
 * code and at once recomputes every flag, so a flag changed by hand through its public setter is
 * overwritten on the next family assignment. The field starts at CableModels.DefaultValue without
 * running the recompute, which matches the all-false flags that value would produce.
 */
namespace J1939DatalinkDiagnosticTool.Entities {
    public class CableProtocols
    {
        private uint cableFamily = CableModels.DefaultValue;
        public uint CableFamily
        {
            get => cableFamily;
            set
            {
                cableFamily = value;
                SetSupportedProtocols(value);
            }
        }
        public bool Can1 { get; set; }
        public bool Can2 { get; set; }
        public bool Can3 { get; set; }
        public bool J1708 { get; set; }
        public bool IsoK { get; set; }
        public bool IsoL { get; set; }
        public bool Baud160 { get; set; }
        public bool Aldl { get; set; }
        public bool J1850 { get; set; }
        public bool SwCan { get; set; }

        /// <summary>
        /// Clears every flag, then sets those of the family. Unknown families, including
        /// DefaultValue and ProductionTest, set nothing.
        /// </summary>
        public void SetSupportedProtocols(uint cableFamily)
        {
            Can1 = Can2 = Can3 = J1708 = IsoK = IsoL = Baud160 = Aldl = J1850 = SwCan = false;
            switch(cableFamily)
            {
                // The 9-pin and Y cables get the three CAN channels, J1708, both ISO lines and
                // ALDL, but not Baud160 or SwCan.
                case CableModels.Locking9Pin:
                case CableModels.NonLocking9Pin:
                case CableModels.Y69Pin:
                    Can1 = true;
                    Can2 = true;
                    Can3 = true;
                    J1708 = true;
                    IsoK = true;
                    IsoL = true;
                    Aldl = true;
                    break;
                case CableModels.Cat9Pin:
                case CableModels.With3Or2Pin:
                    Can1 = true;
                    J1708 = true;
                    break;
                // These five families have J1708 as their only protocol.
                case CableModels.DdecMarine:
                case CableModels.AmpAdapter8Pin:
                case CableModels.CatT:
                case CableModels.Volvo8Pin:
                case CableModels.Volvo14Pin:
                    J1708 = true;
                    break;
                // Same flags as the 9-pin group plus Baud160.
                case CableModels.Adapter26To15Pin:
                    Baud160 = true;
                    Can1 = true;
                    Can2 = true;
                    Can3 = true;
                    J1708 = true;
                    IsoK = true;
                    IsoL = true;
                    Aldl = true;
                    break;
                // The only family that sets SwCan; its other flags equal those of
                // Adapter26To15Pin.
                case CableModels.J1962:
                    Baud160 = true;
                    Can1 = true;
                    Can2 = true;
                    Can3 = true;
                    J1708 = true;
                    IsoK = true;
                    IsoL = true;
                    Aldl = true;
                    SwCan = true;
                    break;
                // Baud160 and J1708 only, with no CAN channel.
                case CableModels.Gm12Pin:
                    Baud160 = true;
                    J1708 = true;
                    break;
                case CableModels.Hmmv:
                    Aldl = true;
                    break;
                case CableModels.Aldl6Pin:
                    J1708 = true;
                    Aldl = true;
                    break;
                case CableModels.Komatsu12Pin:
                    Can1 = true;
                    break;
            }
        }
    }
}
