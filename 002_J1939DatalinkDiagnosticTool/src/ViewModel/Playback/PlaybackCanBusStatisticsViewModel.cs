/*
 * Keeps two sorted, bindable lists of CAN bus statistics for the playback view and lets the user
 * expand or collapse two grouped rows. Each CanBusStatisticUpdated event from the playback service
 * passes every snapshot through UpdateStatistic on the UI thread. A parameter id seen for the
 * first time gets its display flags set and is added to MainStats or OtherStats, chosen by the two
 * id lists; that collection is then re-sorted and replaced. An id already present is copied into
 * the existing object instead. The show/hide command flips the two group headers, sets their child
 * rows' visibility and updates the button label, so it needs earlier updates to have filled
 * MainStats.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.Services;
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    public class PlaybackCanBusStatisticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the statistic snapshots; the constructor attaches the update handler to it.
        /// </summary>
        private readonly IPlaybackService playbackService;

        public PlaybackCanBusStatisticsViewModel(IPlaybackService playbackService)
        {
            this.playbackService = playbackService;
            // The handler does not assume it runs on the UI thread: UpdateStatistic dispatches its
            // collection work through DispatcherHelper.
            this.playbackService.CanBusStatisticUpdated += PlaybackService_CanBusStatisticUpdated;
            // The command has no CanExecute predicate, so it is always enabled; OnShowHideBusStats
            // returns early when a group is incomplete.
            ShowHideStatsRelayCommand = new RelayCommand(OnShowHideBusStats);
        }

        private ICommand showHideStatsCommand;
        /// <summary>
        /// Hands out the RelayCommand built in the constructor; the backing field is filled on
        /// first read and the same instance is returned afterwards.
        /// </summary>
        public ICommand ShowHideStatsCommand => showHideStatsCommand ?? (showHideStatsCommand = ShowHideStatsRelayCommand);
        private RelayCommand ShowHideStatsRelayCommand;
        /// <summary>
        /// Plain auto-property with no change notification, so OnShowHideBusStats raises
        /// PropertyChanged for it explicitly. It starts as the show text because both group headers
        /// start collapsed.
        /// </summary>
        public string ShowHideStatsString { get; set; } = Strings.ShowBusStats;

        /// <summary>
        /// AddStatToProperList replaces this whole instance after each insertion, so bindings must
        /// follow the MainStats property rather than keep the first collection.
        /// </summary>
        private ObservableCollection<SnapshotBusStatistics> mainStatistics = new ObservableCollection<SnapshotBusStatistics>();
        public ObservableCollection<SnapshotBusStatistics> MainStats
        {
            get
            {
                return mainStatistics;
            }
            set
            {
                // Set raises PropertyChanged only when the reference changes, which is what makes
                // the view pick up a re-sorted replacement collection.
                Set(ref mainStatistics, value);
            }
        }

        /// <summary>
        /// Ids routed to MainStats. Membership here decides the list, while OrderMainStatistics
        /// decides the display order. An id found in neither this list nor otherStats is never
        /// stored.
        /// </summary>
        private List<BusStatsParamId> mainStats = new List<BusStatsParamId>()
        {
            BusStatsParamId.TOTALERRORS,
            BusStatsParamId.J1939ERRORFRAMES,
            BusStatsParamId.J1939OVERLOADFRAMES,
            BusStatsParamId.J1939SHORTMSGORARBWON,
            BusStatsParamId.J1939LONGMSGORARBLOST,
            BusStatsParamId.J1939ACKNOWLEDGED,
            BusStatsParamId.J1939NOTACK,
            BusStatsParamId.J1939REJECTED,
            BusStatsParamId.J1939REMOTE
        };

        private ObservableCollection<SnapshotBusStatistics> otherStatistics = new ObservableCollection<SnapshotBusStatistics>();

        public ObservableCollection<SnapshotBusStatistics> OtherStats
        {
            get
            {
                return otherStatistics;
            }
            set
            {
                Set(ref otherStatistics, value);
            }
        }

        /// <summary>
        /// Ids routed to OtherStats; OrderOtherStatistics produces exactly this order.
        /// </summary>
        private List<BusStatsParamId> otherStats = new List<BusStatsParamId>()
        {
            BusStatsParamId.J1939NUMNEGATIVE,
            BusStatsParamId.J1939NUMPOSITIVE,
            BusStatsParamId.SENTREQUEST,
            BusStatsParamId.EXTENDTXMDATA,
            BusStatsParamId.EXTENDTXMMDATA,
            BusStatsParamId.EXTENDRXMDATA,
            BusStatsParamId.RXMMDATA,
            BusStatsParamId.RXMDATA,
            BusStatsParamId.TXMMDATA,
            BusStatsParamId.TXMDATA
        };

        /// <summary>
        /// Runs each snapshot of the event through UpdateStatistic, then raises PropertyChanged for
        /// both collection properties.
        /// </summary>
        private void PlaybackService_CanBusStatisticUpdated(object sender, SnapshotCanBusStatisticsUpdatedEventArgs e)
        {
            foreach (SnapshotBusStatistics stat in e.Statistics)
                UpdateStatistic(stat);

            // If the event arrives off the UI thread, UpdateStatistic only queues its work, so
            // these notifications can fire before the queued updates run.
            RaisePropertyChanged(() => MainStats);
            RaisePropertyChanged(() => OtherStats);
        }

        /// <summary>
        /// Finds the snapshot's row by ParameterId in either collection. A row already present
        /// keeps its identity and takes the new values through Copy. An id not yet present becomes
        /// a new row: it gets its initial grouping flags and is handed to AddStatToProperList.
        /// </summary>
        private void UpdateStatistic(SnapshotBusStatistics statistic)
        {
            // CheckBeginInvokeOnUI runs the body at once when already on the UI thread and posts
            // it to the dispatcher otherwise, so the collection changes in this body happen on the
            // UI thread. DispatcherHelper must have been initialized beforehand.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                SnapshotBusStatistics stat = MainStats.FirstOrDefault(o => o.ParameterId == statistic.ParameterId);
                SnapshotBusStatistics stat2 = OtherStats.FirstOrDefault(o => o.ParameterId == statistic.ParameterId);

                if (stat == null && stat2 == null)
                {
                    // These two ids are the group headers: they start visible and collapsed, and
                    // HasSubItems marks them as expandable. OnShowHideBusStats casts their
                    // SubItemsShown to bool, so setting it to false here matters.
                    if (statistic.ParameterId == BusStatsParamId.J1939SHORTMSGORARBWON || statistic.ParameterId == BusStatsParamId.TOTALERRORS)
                    {
                        statistic.SubItemsShown = false;
                        statistic.IsVisible = true;
                        statistic.HasSubItems = true;
                    }
                    else if (statistic.ParameterId == BusStatsParamId.J1939LONGMSGORARBLOST ||
                            statistic.ParameterId == BusStatsParamId.J1939ACKNOWLEDGED ||
                            statistic.ParameterId == BusStatsParamId.J1939NOTACK ||
                            statistic.ParameterId == BusStatsParamId.J1939ERRORFRAMES ||
                            statistic.ParameterId == BusStatsParamId.J1939OVERLOADFRAMES)
                    {
                        // The headers' child rows start hidden to match the collapsed headers.
                        // LONGMSGORARBLOST, ACKNOWLEDGED and NOTACK follow J1939SHORTMSGORARBWON,
                        // and the two frame counters follow TOTALERRORS. Every other id keeps the
                        // flags it arrived with.
                        statistic.IsVisible = false;
                        statistic.HasSubItems = false;
                    }

                    // An id in neither list is not stored by AddStatToProperList, so it takes this
                    // branch again on every update.
                    AddStatToProperList(statistic.ParameterId, statistic);
                }
                else
                {
                    // The two id lists share no id, so at most one lookup finds a row; MainStats
                    // is checked first.
                    if (stat != null)
                        stat.Copy(statistic);
                    else if (stat2 != null)
                        stat2.Copy(statistic);
                }
            });
        }

        /// <summary>
        /// Adds the new row to the collection its id belongs to, then rebuilds that collection in
        /// sorted order. Example: with NOTACK already present, adding ACKNOWLEDGED sorts to
        /// [NOTACK, ACKNOWLEDGED], which is published as a new collection.
        /// </summary>
        private void AddStatToProperList(BusStatsParamId parameterId, SnapshotBusStatistics newStat)
        {
            if (mainStats.Contains(parameterId))
            {
                MainStats.Add(newStat);

                // ToList copies the references, so the sorted list still holds every row after the
                // old collection is cleared.
                List<SnapshotBusStatistics> stats = MainStats.ToList();
                OrderMainStatistics(stats);
                // Empties the old instance for anything still bound to it before the setter swaps
                // in the new one and raises PropertyChanged.
                MainStats.Clear();
                MainStats = new ObservableCollection<SnapshotBusStatistics>(stats);
            }
            else if (otherStats.Contains(parameterId))
            {
                OtherStats.Add(newStat);
                List<SnapshotBusStatistics> stats = OtherStats.ToList();
                OrderOtherStatistics(stats);
                OtherStats.Clear();
                OtherStats = new ObservableCollection<SnapshotBusStatistics>(stats);
            }
        }

        /// <summary>
        /// Priority chain: the first chain id found in either argument decides the result. It
        /// returns 1 when that id is in the first argument, which sorts it later, and -1 when it is
        /// in the second. TXMMDATA ranks latest and J1939NUMNEGATIVE earliest, so the result
        /// follows the otherStats order. Example: comparing RXMDATA with TXMDATA reaches the
        /// TXMDATA check on the second argument and returns -1, so RXMDATA comes first.
        /// </summary>
        private void OrderOtherStatistics(List<SnapshotBusStatistics> statistics)
        {
            statistics.Sort(delegate (SnapshotBusStatistics snapshotBusStatistic1, SnapshotBusStatistics snapshotBusStatistic2)
            {
                // The null checks let the comparer accept null entries; a pair where neither id is
                // in the chain compares equal.
                if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.TXMMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.TXMMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.TXMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.TXMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.RXMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.RXMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.RXMMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.RXMMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.EXTENDRXMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.EXTENDRXMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.EXTENDTXMMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.EXTENDTXMMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.EXTENDTXMDATA)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.EXTENDTXMDATA)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.SENTREQUEST)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.SENTREQUEST)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939NUMPOSITIVE)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939NUMPOSITIVE)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939NUMNEGATIVE)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939NUMNEGATIVE)
                    return -1;
                else
                    return 0;
            });
        }

        /// <summary>
        /// Same priority chain for MainStats, from TOTALERRORS (latest) through
        /// J1939OVERLOADFRAMES, J1939ERRORFRAMES, J1939SHORTMSGORARBWON, J1939LONGMSGORARBLOST,
        /// J1939ACKNOWLEDGED, J1939NOTACK and J1939REJECTED to J1939REMOTE (earliest). The sorted
        /// list runs from J1939REMOTE to TOTALERRORS, with each header right after its child rows.
        /// This is the reverse of the mainStats declaration, except that the two frame counters are
        /// swapped.
        /// </summary>
        private void OrderMainStatistics(List<SnapshotBusStatistics> statistics)
        {
            statistics.Sort(delegate (SnapshotBusStatistics snapshotBusStatistic1, SnapshotBusStatistics snapshotBusStatistic2)
            {
                if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.TOTALERRORS)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.TOTALERRORS)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939OVERLOADFRAMES)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939OVERLOADFRAMES)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939ERRORFRAMES)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939ERRORFRAMES)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939SHORTMSGORARBWON)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939SHORTMSGORARBWON)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939LONGMSGORARBLOST)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939LONGMSGORARBLOST)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939ACKNOWLEDGED)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939ACKNOWLEDGED)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939NOTACK)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939NOTACK)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939REJECTED)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939REJECTED)
                    return -1;
                else if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.J1939REMOTE)
                    return 1;
                else if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.J1939REMOTE)
                    return -1;
                else
                    return 0;
            });
        }

        /// <summary>
        /// Stops at the first group whose ids have not all arrived yet.
        /// </summary>
        private void OnShowHideBusStats()
        {
            // Both groups are routed to MainStats, so all their rows are looked up there only.
            SnapshotBusStatistics shortMsgOrArbWonStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.J1939SHORTMSGORARBWON);
            SnapshotBusStatistics acknowledgedStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.J1939ACKNOWLEDGED);
            SnapshotBusStatistics longMsgOrArbLostStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.J1939LONGMSGORARBLOST);
            SnapshotBusStatistics notAckStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.J1939NOTACK);
            // Returning here leaves both groups and the label unchanged.
            if (shortMsgOrArbWonStat == null || acknowledgedStat == null || longMsgOrArbLostStat == null || notAckStat == null)
            {
                return;
            }

            // SubItemsShown is nullable, and the casts below throw if it is null; UpdateStatistic
            // sets it to false when it first adds the header. The children mirror the header's new
            // state, so going from false to true shows all three.
            shortMsgOrArbWonStat.SubItemsShown = !shortMsgOrArbWonStat.SubItemsShown;
            acknowledgedStat.IsVisible = (bool)shortMsgOrArbWonStat.SubItemsShown;
            longMsgOrArbLostStat.IsVisible = (bool)shortMsgOrArbWonStat.SubItemsShown;
            notAckStat.IsVisible = (bool)shortMsgOrArbWonStat.SubItemsShown;

            SnapshotBusStatistics totErrorStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.TOTALERRORS);
            SnapshotBusStatistics errorFramesStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.J1939ERRORFRAMES);
            SnapshotBusStatistics overloadFramesStat = MainStats.FirstOrDefault(o => o.ParameterId == BusStatsParamId.J1939OVERLOADFRAMES);
            // Returning here leaves the first group already flipped while this group and the label
            // stay as they were, so the two headers can end up in opposite states.
            if (totErrorStat == null || errorFramesStat == null || overloadFramesStat == null)
            {
                return;
            }

            // Both headers start false and flip once per call that gets this far, so they stay
            // equal only while every call reaches this point.
            totErrorStat.SubItemsShown = !totErrorStat.SubItemsShown;
            errorFramesStat.IsVisible = (bool)totErrorStat.SubItemsShown;
            overloadFramesStat.IsVisible = (bool)totErrorStat.SubItemsShown;

            // The label follows the TOTALERRORS header alone: true gives the hide text, false the
            // show text. It is set and announced on the UI thread because the auto-property raises
            // nothing itself.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ShowHideStatsString = totErrorStat.SubItemsShown.Value ? Strings.HideBusStats : Strings.ShowBusStats;
                RaisePropertyChanged(() => ShowHideStatsString);
            });

            // The visibility changes were made on existing row objects, not on the collections;
            // these notifications for the collection properties are raised after both groups are
            // set.
            RaisePropertyChanged(() => MainStats);
            RaisePropertyChanged(() => OtherStats);
        }
    }
}
