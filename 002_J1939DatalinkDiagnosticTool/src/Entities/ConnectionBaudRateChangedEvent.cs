/*
 * Declares a sender-only handler for baud rate change notifications, with no event data.
 */
namespace J1939DatalinkDiagnosticTool.Entities
{
  public delegate void ConnectionBaudRateChangedHandler(object sender);
}
