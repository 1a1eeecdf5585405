/*
 * Holds cable family codes as uint constants, which CableProtocols.CableFamily switches on to set
 * protocol flags, plus an invalid marker and two masks.
 */
namespace J1939DatalinkDiagnosticTool.Entities {
    public class CableModels
    {
        public const uint DefaultValue = 0;
        public const uint Locking9Pin = 0x490001;
        public const uint Gm12Pin = 0x490003;
        public const uint Adapter26To15Pin = 0x490005;
        public const uint DdecMarine = 0x490007;
        public const uint AmpAdapter8Pin = 0x490012;
        public const uint J1962 = 0x490013;
        public const uint CatT = 0x490014;
        public const uint Cat9Pin = 0x490015;
        public const uint Hmmv = 0x490018;
        public const uint Volvo8Pin = 0x490020;
        public const uint Komatsu12Pin = 0x490021;
        public const uint Volvo14Pin = 0x490022;
        public const uint Aldl6Pin = 0x490024;
        public const uint NonLocking9Pin = 0x490028;
        public const uint With3Or2Pin = 0x490033;
        public const uint Y69Pin = 0x490048;
        public const uint ProductionTest = 0x123456;

        /// <summary>
        /// InvalidCable is not a case in CableProtocols.SetSupportedProtocols, so it leaves every
        /// flag false.
        /// </summary>
        public const uint InvalidCable = 0xffffffff;
        /// <summary>
        /// CableLengthMask is zero only in bits 8 to 11 and YearDateMask only in bits 12 to 15, so
        /// AND-ing a value with either clears just those four bits.
        /// </summary>
        public const uint CableLengthMask = 0xfffff0ff;
        public const uint YearDateMask = 0xffff0fff;
    }
}
