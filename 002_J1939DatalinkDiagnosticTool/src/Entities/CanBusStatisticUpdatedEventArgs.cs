/*
 * Defines the update event payload, pairing an array of bus statistics with the tick timestamp
 * they belong to, and its handler delegate.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Entities
{
  public delegate void CanBusStatisticsUpdatedEventHandler(Object sender, CanBusStatisticUpdatedEventArgs e);
  public class CanBusStatisticUpdatedEventArgs : EventArgs
  {
    public IExtendedStatistics[] BusStatistics { get; set; }
    public Int64 TimeStampTicks { get; set; }

    /// <summary>
    /// Stores the array reference as given, so later changes to that array are seen by handlers.
    /// </summary>
    public CanBusStatisticUpdatedEventArgs(Int64 timeStampTicks, IExtendedStatistics[] busStatistics)
    {
      BusStatistics = busStatistics;
      TimeStampTicks = timeStampTicks;
    }
  }
}
