/*
 * Event payload that pairs a tick-count time stamp with a collection of modules. The collection
 * reference is stored as passed, not copied.
 */
using System;
using System.Collections.ObjectModel;

namespace J1939DatalinkDiagnosticTool.Entities
{
   public class ModulesUpdatedEventArgs :EventArgs
  {
        public ModulesUpdatedEventArgs(long timeStampTicks, ObservableCollection<IEcu> modules)
        {
            TimeStampTicks = timeStampTicks;
            Modules = modules;
        }

        public ObservableCollection<IEcu> Modules { get; set; }
        public long TimeStampTicks { get; set; }
    }
}
