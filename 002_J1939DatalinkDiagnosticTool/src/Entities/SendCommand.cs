namespace J1939DatalinkDiagnosticTool.Entities
{
    /// <summary>
    /// RP1210 SendCommand numbers that the program sends through IRp1210Service.SendCommand.
    /// </summary>
    public static class SendCommand
    {
        public const short SuspendCanNetworkTraffic = 256;
    }
}
