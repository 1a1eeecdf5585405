/*
 * Lists the stages a vehicle connection can report, with Success and Failure as outcomes.
 */
namespace J1939DatalinkDiagnosticTool.Entities
{
  public enum ConnectVehicleState
  {
    None,
    RunningDdecReports,
    RegisteringModules,
    AcquiringUnitNumber,
    Success,
    Failure
  }
}
