namespace J1939DatalinkDiagnosticTool.Entities
{
    /// <summary>
    /// The event args for the connection type across a client.
    /// </summary>
    public class ConnectionTypeEventArgs
    {
        public short ClientId { get; set; }

        public ConnectionType ConnectionType { get; set; }
    }
}
