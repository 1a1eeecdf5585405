/*
 * Event data carrying a connection state and, depending on the constructor, no module list, a new
 * one-item list, or the caller's own list.
 */
using System;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Entities
{
    public class ConnectVehicleEventArgs : EventArgs
    {
        public ConnectVehicleEventArgs(ConnectVehicleState state)
        {
            this.State = state;
        }

        public ConnectVehicleEventArgs(ConnectVehicleState state, IEcu module)
        {
            this.State = state;
            this.Modules = new List<IEcu>();
            this.Modules.Add(module);
        }

        public ConnectVehicleEventArgs(ConnectVehicleState state, IList<IEcu> modules)
        {
            this.State = state;
            // Stores the caller's list itself, so later changes to that list show through Modules.
            this.Modules = modules;
        }

        public ConnectVehicleState State { get; private set; }

        public IList<IEcu> Modules { get; private set; }

        public override string ToString()
        {
            // Built with the state-only constructor, Modules stays null and counts as none.
            return string.Format(Strings.ModuleConnectionStateString, this.State, this.Modules?.Count ?? 0);
        }
    }
}
