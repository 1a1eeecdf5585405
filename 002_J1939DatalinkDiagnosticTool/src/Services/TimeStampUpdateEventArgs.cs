/*
 * Declares the handler signature for the module service's timestamp update events.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Services
{
  public delegate void TimeStampUpdatedEventHandler(Object sender, TimeStampUpdatedEventArgs e);
}
