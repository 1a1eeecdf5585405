using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
  /// <summary>
  /// Handler for connection type changes that drive the connect button text.
  /// </summary>
  public delegate void ConnectionTypeEventHandler(Object sender, ConnectionTypeEventArgs e);

  public enum ConnectionType
  {
    // A connection to the vehicle communications link is established;
    //     if success full the connect button will display the following
    //     text "Disconnect from VCI"
    Connected,

    // In the process of attempting to establish a connection
    //     to the vehicle communications link; the disconnect button will
    //     display the text "Connecting..."
    Connecting,

    // No connection to the vehicle communications link
    //     is establish; on startup the system is in a disconnected state
    //     as indicated by the connect button which shows the following
    //     text "Connect to VCI"
    Disconnected,

    // In the process of attempting to close a connection
    //     to the vehicle communications link; the disconnect button will
    //     display the text "Disconnecting..."
    Disconnecting,

    //in playback mode
    Playback
  }
}
