/*
 * Keeps the shared list of controllers seen on the bus, keyed by channel and source address, and
 * raises events when it changes. AddModule either inserts a new controller or merges a fresh
 * report into the stored one through UpdateModule, which tracks address-claim timestamps.
 * UpdateModuleTimeStamp only advances message timestamps for a controller already in the list.
 * Every read or change of Modules takes a lock on the collection itself. ModulesUpdated signals
 * changes to the set of modules or to their claim or communicating state, while ModuleDataUpdated
 * is raised on adds, merges, clears and timestamp updates.
 */
using GalaSoft.MvvmLight.Ioc;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class ModuleService : IModuleService
    {
        /// <summary>
        /// Raised when the list changes, when a controller's address claim changes, or when its
        /// communicating state flips.
        /// </summary>
        public event ModulesUpdatedEventHandler ModulesUpdated;

        public event ModulesUpdatedEventHandler ModuleDataUpdated;

        public event ModulesUpdatedEventHandler ModuleStatsCleared;

        public event TimeStampUpdatedEventHandler OnTimeStampUpdated;

        public ObservableCollection<IEcu> Modules { get; private set; } = new ObservableCollection<IEcu>();

        private long lastUpdateTicks;

        public void AddModule(IEcu ecu)
        {
            lock (this.Modules)
            {
                // SingleOrDefault throws InvalidOperationException if more than one stored entry
                // matches, so the list must hold each channel and source address pair at most
                // once.
                var foundEcu = this.Modules.SingleOrDefault(e => e.Channel == ecu.Channel && e.SourceAddress == ecu.SourceAddress);
                if (foundEcu != null)
                {
                    // UpdateModule runs while this lock is still held, so the events it raises
                    // fire inside the lock.
                    this.UpdateModule(foundEcu, ecu, ecu.CurrentMessageTimeStampInMs);
                    return;
                }

                // A new module starts with its last timestamp equal to its current one, so the
                // first interval it reports is zero. It is added under the same lock as the
                // lookup, so two reports of one new controller add it once.
                ecu.LastMessageTimeStampInMs = ecu.CurrentMessageTimeStampInMs;
                this.Modules.Add(ecu);
            }

            // Both events fire for every newly inserted controller.
            this.ModulesUpdated?.Invoke(
                this,
                new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));

            this.ModuleDataUpdated?.Invoke(
                this,
                new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
        }

        /// <summary>
        /// Merges a new report (ecu) into the stored controller (foundEcu): fields on ecu are
        /// filled from foundEcu's history, then Ecu.CopyEcu is called with both. The claim counts
        /// as updated on the first claim seen for the controller, or when the incoming first-claim
        /// timestamp differs from the stored one. The stored first timestamp is then carried
        /// forward. Example: stored first claim at 500 ms, incoming report carries 0, so
        /// ClaimAddressUpdated is true and the first timestamp becomes 500 again.
        /// </summary>
        public void UpdateModule(IEcu foundEcu, IEcu ecu, ulong currentMessageTimeStamp)
        {
            ecu.LastMessageTimeStampInMs = foundEcu.CurrentMessageTimeStampInMs;
            ecu.CurrentMessageTimeStampInMs = currentMessageTimeStamp;
            ecu.CurrentSystemDateTimeTicks = DateTime.Now.Ticks;
            ecu.ClaimAddressCurrentMessageTimestampInMs = currentMessageTimeStamp;
            // A stored claim timestamp of zero is taken as no earlier claim, so this report's time
            // becomes the first claim.
            if (foundEcu.ClaimAddressCurrentMessageTimestampInMs == 0)
            {
                ecu.ClaimAddressFirstTimestampInMs = currentMessageTimeStamp;
                ecu.ClaimAddressUpdated = true;
            }
            else
            {
                ecu.ClaimAddressUpdated = ecu.ClaimAddressFirstTimestampInMs != foundEcu.ClaimAddressFirstTimestampInMs;
                ecu.ClaimAddressFirstTimestampInMs = foundEcu.ClaimAddressFirstTimestampInMs;
            }

            Ecu.CopyEcu(ecu, foundEcu);

            // Only a changed claim raises ModulesUpdated; ModuleDataUpdated is raised on every
            // merge.
            if (ecu.ClaimAddressUpdated)
            {
                this.lastUpdateTicks = DateTime.Now.Ticks;
                this.ModulesUpdated?.Invoke(
                    this,
                    new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
            }

            this.ModuleDataUpdated?.Invoke(
                this,
                new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
        }

        public void ClearModules()
        {
            lock (this.Modules)
            {
                this.Modules.Clear();
            }

            this.ModulesUpdated?.Invoke(
                this,
                new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));

            this.ModuleDataUpdated?.Invoke(
                this,
                new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
        }

        public void ClearModuleStats()
        { 
            lock (this.Modules)
            {
                foreach (var item in this.Modules) 
                { 
                    item.ResetStatistics();
                }
            }

            // Raised with null event arguments, so handlers must not read them.
            this.ModuleStatsCleared?.Invoke(
                this,
                null);
        }

        public void ClearModuleAddressClaims()
        {
            lock (this.Modules)
            {
                foreach (var ecu in this.Modules)
                {
                    // Unlike the other clearing methods, this raises no event.
                    ecu.ClearAddressClaim();
                }
            }
        }

        /// <summary>
        /// Advances the message timestamps of a controller already in the list; reports for a
        /// channel and source address pair not in the list are ignored. ModulesUpdated fires only
        /// when the controller's IsCommunicating value differs before and after the update.
        /// </summary>
        public void UpdateModuleTimeStamp(ulong messageTimeStampInMs, uint sourceAddress, uint channel)
        {
            bool isUpdate = false;
            IEcu ecu;
            lock (this.Modules)
            {
                ecu = this.Modules.FirstOrDefault(e => e.Channel == channel && e.SourceAddress == sourceAddress);
                if (ecu == null)
                {
                    return;
                }

                var oldIsCommunicatingState = ecu.IsCommunicating;
                ecu.LastMessageTimeStampInMs = ecu.CurrentMessageTimeStampInMs;
                ecu.CurrentMessageTimeStampInMs = messageTimeStampInMs;
                ecu.CurrentSystemDateTimeTicks = DateTime.Now.Ticks;
                // Plain traffic clears any ClaimAddressUpdated flag set by an earlier merge.
                ecu.ClaimAddressUpdated = false;

                isUpdate = oldIsCommunicatingState != ecu.IsCommunicating;
            }

            if (isUpdate)
            {
                this.lastUpdateTicks = DateTime.Now.Ticks;
                this.ModulesUpdated?.Invoke(
                    this,
                    new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
            }

            this.ModuleDataUpdated?.Invoke(
                this,
                new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
        }

        /// <summary>
        /// Forwards the bus timestamp to OnTimeStampUpdated listeners, then raises ModulesUpdated
        /// once if at least one controller reports UpdateNeeded; that event fires with the lock
        /// held.
        /// </summary>
        public void UpdateTimeStamp(ulong currentMessageTimeStampInMs)
        {
            this.OnTimeStampUpdated?.Invoke(this, new TimeStampUpdatedEventArgs(currentMessageTimeStampInMs));

            IEcu ecuWithUpdateNeeded;
            lock (this.Modules)
            {
                ecuWithUpdateNeeded = this.Modules.FirstOrDefault(ecu => ecu.UpdateNeeded);

                if (ecuWithUpdateNeeded != null)
                {
                    this.ModulesUpdated?.Invoke(
                        this,
                        new ModulesUpdatedEventArgs(DateTime.Now.Ticks, this.Modules));
                }
            }
        }
    }
}
