/*
 * Contract for starting the messaging threads for a client ID, reporting success.
 */
namespace J1939DatalinkDiagnosticTool.Services
{
  public interface IMessagingService
  {
    bool StartMessagingThreads(short clientId);
  }
}
