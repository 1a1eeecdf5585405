namespace J1939DatalinkDiagnosticTool.Entities
{
  /// <summary>
  /// Physical state of the adapter link, separate from the connect button state in ConnectionType.
  /// </summary>
  public enum ConnectionStatus
  {
    /// <summary>
    /// Status is unknown
    /// </summary>
    None,

    /// <summary>
    /// VCI is not physically connected to laptop
    /// </summary>
    VciConnectionError,

    /// <summary>
    /// VCI is physically disconnected from J1939 vehcile data link
    /// </summary>
    VciDisconnected,

    /// <summary>
    /// VCI is operating in playback and thus physically disconnected
    /// </summary>
    Playback
  }
}
