/*
 * Contract for starting a per-client statistics thread, reading current statistics and receiving
 * update events.
 */
using J1939DatalinkDiagnosticTool.Entities;

namespace J1939DatalinkDiagnosticTool.Services
{
  public interface IBusStatisticsService
  {
    event CanBusStatisticsUpdatedEventHandler CanBusStatisticsUpdated;
    BusStatistics Statistics { get; }
    bool StartStatisticsThread(short clientId);
    bool TotalErrorsClimbing { get; }
  }
}
