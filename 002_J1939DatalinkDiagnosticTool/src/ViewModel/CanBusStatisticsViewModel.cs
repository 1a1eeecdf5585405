/*
 * Holds the latest CAN bus statistics snapshot and exposes commands that clear it or expand its
 * detail rows. UpdateStatistics moves each new snapshot onto the UI thread, stores it, and copies
 * four headline entries into WatchStatistics so readers can look them up by id without searching
 * the list. The show/hide command flips the sub-items under bus load and error count and updates
 * the button text. The clear command only broadcasts a message through the Messenger, so whatever
 * registered for that token does the clearing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using Dorvodor.Rp1210Api.Ioctl;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Threading;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    public class CanBusStatisticsViewModel : ViewModelBase
    {
        #region  Fields
        private BusStatistics completeStatistics;
        private RelayCommand ClearBusStatsRelayCommand;
        private RelayCommand ShowHideStatsRelayCommand;
        #endregion

        #region Properties

        #region Public Properties

        public BusStatistics CompleteStatistics
        {
            get
            {
                return completeStatistics;
            }
            set
            {
                Set(ref completeStatistics, value);
            }
        }

        /// <summary>
        /// Always has the same four keys, which the constructor seeds with null, so an indexer
        /// lookup never throws before the first update. A null value means that statistic was
        /// missing from the latest snapshot.
        /// </summary>
        public Dictionary<BusStatsParamId, IExtendedStatistics> WatchStatistics { get; private set; }

        public IExtendedStatistics TotalCanBusErrors { get; private set; }

        public bool IsDataVisible { get; private set; }

        private ICommand clearBusStatsCommand;

        public ICommand ClearBusStatsCommand
        {
            get
            {
                // Caches the relay command on first read, so every binding receives the same
                // instance.
                return clearBusStatsCommand ?? (clearBusStatsCommand = ClearBusStatsRelayCommand);
            }
        }

        private ICommand showHideStatsCommand;

        public ICommand ShowHideStatsCommand
        {
            get
            {
                return showHideStatsCommand ?? (showHideStatsCommand = ShowHideStatsRelayCommand);
            }
        }

        public string ShowHideStatsString { get; set; } = Strings.ShowBusStats;
        #endregion
        #endregion

        #region Constructors
        public CanBusStatisticsViewModel()
        {
            CompleteStatistics = new BusStatistics();
            ClearBusStatsRelayCommand = new RelayCommand(OnClearBusStats);
            ShowHideStatsRelayCommand = new RelayCommand(OnShowHideBusStats);
            WatchStatistics = new Dictionary<BusStatsParamId, IExtendedStatistics>
            {
                { BusStatsParamId.CanErrorCount, null },
                { BusStatsParamId.BusLoad, null },
                { BusStatsParamId.VbattHigh, null },
                { BusStatsParamId.VbattLow, null },
            };
        }
        #endregion

        #region Event Handler
        /// <summary>
        /// Looks up entries in the current snapshot by parameter id and flips each parent's
        /// SubItemsShown. Each child's IsVisible then copies the parent's new value, so the three
        /// bus load children and the two error children follow their parents.
        /// </summary>
        private void OnShowHideBusStats()
        {
            IExtendedStatistics BusLoad = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.BusLoad);
            IExtendedStatistics BusLoadPeak = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.BusLoadPeak);
            IExtendedStatistics BusLoadNinetyNine = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.BusLoadNinetyNinePercent);
            IExtendedStatistics BusLoadAverage = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.BusLoadAverage);

            BusLoad.SubItemsShown = !BusLoad.SubItemsShown;
            BusLoadPeak.IsVisible = BusLoad.SubItemsShown.Value;
            BusLoadNinetyNine.IsVisible = BusLoad.SubItemsShown.Value;
            BusLoadAverage.IsVisible = BusLoad.SubItemsShown.Value;

            IExtendedStatistics totErrorStat = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.CanErrorCount);

            IExtendedStatistics TxErrors = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.CanTxErrorCount);
            IExtendedStatistics RxErrors = CompleteStatistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.CanRxErrorCount);
            totErrorStat.SubItemsShown = !totErrorStat.SubItemsShown;
            TxErrors.IsVisible = totErrorStat.SubItemsShown.Value;
            RxErrors.IsVisible = totErrorStat.SubItemsShown.Value;

            // The button text follows only the error-count parent: Hide when its sub-items are
            // shown, Show otherwise. It is set on the UI thread and announced by hand because the
            // auto-property does not notify.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ShowHideStatsString = totErrorStat.SubItemsShown.Value ? Strings.HideBusStats : Strings.ShowBusStats;
                RaisePropertyChanged(() => ShowHideStatsString);
            });
        }

        private void OnClearBusStats()
        {
            Messenger.Default.Send(new NotificationMessage<bool>(true, NotificationTokens.ClearCanBusStats));
        }
        #endregion

        /// <summary>
        /// Can be called from any thread. All the work is queued onto the UI thread, so bindings
        /// and the dictionary are changed only there.
        /// </summary>
        internal void UpdateStatistics(BusStatistics statistics)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Set raises CompleteStatistics before the dictionary below has been filled in.
                // Set also raises nothing if the same instance is passed again.
                CompleteStatistics = statistics;
                //Update the dictionary with all the watch values so we have it quicky when we display the main grid
                WatchStatistics[BusStatsParamId.CanErrorCount] = statistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.CanErrorCount);
                WatchStatistics[BusStatsParamId.BusLoad] = statistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.BusLoad);
                WatchStatistics[BusStatsParamId.VbattHigh] = statistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.VbattHigh);
                WatchStatistics[BusStatsParamId.VbattLow] = statistics.ExtStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.VbattLow);

                // Raised again after WatchStatistics is current. A listener for
                // CompleteStatistics, such as one reading the watch values, therefore sees the new
                // entries, and this works even when the same instance was passed in.
                RaisePropertyChanged(() => CompleteStatistics);
            });
        }
    }
}
