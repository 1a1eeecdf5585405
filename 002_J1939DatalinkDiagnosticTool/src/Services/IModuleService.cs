/*
 * Contract for the collection of detected ECUs. Modules are added, updated with message timestamps
 * by source address and channel, and cleared, while events report changes to the list, to module
 * data and to statistics, plus timestamp updates.
 */
using J1939DatalinkDiagnosticTool.Entities;
using System;
using System.Collections.ObjectModel;

namespace J1939DatalinkDiagnosticTool.Services
{
  public interface IModuleService
  {
    event ModulesUpdatedEventHandler ModulesUpdated;
    event ModulesUpdatedEventHandler ModuleDataUpdated;
    event ModulesUpdatedEventHandler ModuleStatsCleared;
    event TimeStampUpdatedEventHandler OnTimeStampUpdated;


    ObservableCollection<IEcu> Modules { get; }

    void AddModule(IEcu ecu);

    void ClearModules();

    void UpdateModuleTimeStamp(UInt64 currentMessageTimeStamp, uint sourceAddress, uint channel);

    void UpdateModule(IEcu foundEcu, IEcu ecu, UInt64 currentMessageTimeStamp);

    void ClearModuleStats();

    void ClearModuleAddressClaims();

    void UpdateTimeStamp(UInt64 currentMessageTimeStampInMs);
  }
}
