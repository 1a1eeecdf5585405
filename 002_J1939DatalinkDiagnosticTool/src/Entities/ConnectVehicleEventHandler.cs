/*
 * Declares the handler signature for vehicle connection state change events.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
  public delegate void ConnectVehicleEventHandler(Object sender, ConnectVehicleEventArgs e);
}
