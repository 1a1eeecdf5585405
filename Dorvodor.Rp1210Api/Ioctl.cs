namespace Dorvodor.Rp1210Api.Ioctl
{
    /// <summary>
    /// One parameter of an RP1210 Ioctl exchange; arrays of it are filled in place by the driver.
    /// </summary>
    public struct ConfigItem
    {
        public uint Parameter;
        public uint Value;
    }

    /// <summary>
    /// The ids of the bus statistics that the adapter reports; a recording stores them as numbers.
    /// </summary>
    public enum BusStatsParamId : uint
    {
        ParamGetCanRateBusLoad = 1,
        ParamGetCanRateTxGoodMsg = 2,
        ParamGetCanRateTxBadMsg = 3,
        ParamGetCanRateTxGoodBam = 4,
        ParamGetCanRateTxBadBam = 5,
        ParamGetCanRateReceivedGoodMsg = 6,
        ParamGetCanRateReceivedGoodBam = 7,
        ParamGetCanRateCtsOrRtsWait = 8,
        ParamGetCanRateConnectionAbortsSent = 9,
        ParamGetCanRateConnectionAbortsReceived = 10,
        ParamGetCanRateBadCrc = 11,
        ParamGetCanRateBadFromId = 12,
        ParamGetCanRateTxBadToId = 13,
        ParamGetCanRateImproperSeqNum = 14,
        ParamGetCanRateImproperLength = 15,
        ParamGetCanRateDuplicateSeqNum = 16,
        ParamGetCanRatePduError = 17,
        ParamGetCanRateAbortedTp = 18,
        ParamGetCanRateDatalinkStatus = 19,
        ParamGetWheelStartSwitch = 80,
        ParamGetSteeringAxle = 81,
        ParamGetDrivingAxle = 82,
        ParamGetTag = 83,
        ParamGetRibCode = 96,
        ParamGetVoltage = 97,
    }
}
