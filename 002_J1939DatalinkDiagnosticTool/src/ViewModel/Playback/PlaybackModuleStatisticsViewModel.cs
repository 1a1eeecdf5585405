/*
 * Tracks CAN bus statistics and module timing during playback. Bus load, CAN high voltage and CAN
 * low voltage each get one graph channel. These channels are filled from the service's recorded
 * statistics at construction and at each fresh start of play. Live statistic events then update
 * the averages, the error total, each channel's current value and a trailing ten-second x window.
 * Module update events copy new modules into the grid collection, store each module's data by
 * timestamp, and toggle a flag when any module needs a grid refresh. Resuming after a pause keeps
 * the channels, while any other start of play, or leaving playback mode, clears them.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Visuals.Axes;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Helper;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.Services;
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    public class PlaybackModuleStatisticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Left edge of the graph window in ticks, recomputed on every graph update.
        /// </summary>
        private long xAxisMin = long.MaxValue;
        /// <summary>
        /// Width, in seconds, of the trailing window shown during play.
        /// </summary>
        private const double GraphWindowSeconds = 10;
        private List<SnapshotBusStatistics> dataSeries;
        private readonly IPlaybackService playbackService;
        private double totalCanErrors;
        private ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel> channelViewModels = new ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel>();
        private RelayCommand viewActivatedCommand;
        private RelayCommand viewDeactivatedCommand;
        private ObservableCollection<SnapshotModule> modules = new ObservableCollection<SnapshotModule>();
        public bool UpdateModuleGrid { get; set; } = true;
        public string TotalCanErrorsHeader { get { return Strings.TotalCanErrors + ":"; } }
        /// <summary>
        /// Set when the service reports a pause, so the next play event resumes instead of
        /// rebuilding the channels.
        /// </summary>
        public bool wasPaused = false;
        private double averageBusLoad;
        private double averageVoltageHigh;
        private double averageVoltageLow;

        public string AverageBusLoadHeader { get { return Strings.AverageBusload + ":"; } }

        public string AverageVoltageHighHeader { get { return Strings.AverageCanHighVoltage + ":"; } }

        public string AverageVoltageLowHeader { get { return Strings.AverageCanLowVoltage + ":"; } }

        public double TotalCanErrors
        {
            get => totalCanErrors;
            set => Set(ref totalCanErrors, value);
        }

        public double AverageBusLoad
        {
            get => averageBusLoad;
            set => Set(ref averageBusLoad, value);
        }

        public double AverageVoltageHigh
        {
            get => averageVoltageHigh;
            set => Set(ref averageVoltageHigh, value);
        }

        public double AverageVoltageLow
        {
            get => averageVoltageLow;
            set => Set(ref averageVoltageLow, value);
        }
        public List<SnapshotBusStatistics> DataSeries
        {
            get => dataSeries;
            set => Set(ref dataSeries, value?.ToList());
        }
        public ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel> ChannelViewModels
        {
            get => channelViewModels;
            set => Set(ref channelViewModels, value);
        }
        public ObservableCollection<SnapshotModule> Modules
        {
            get => modules;
            set => Set(ref modules, value);
        }
        public RelayCommand ViewActivatedCommand => viewActivatedCommand ?? (viewActivatedCommand = new RelayCommand(OnViewActivated));
        public RelayCommand ViewDeactivatedCommand => viewDeactivatedCommand ?? (viewDeactivatedCommand = new RelayCommand(OnViewDeactivated));

        public PlaybackModuleStatisticsViewModel(IPlaybackService playbackService)
        {
            // Gives the designer a sample error count to display.
            if (IsInDesignMode)
            {
                TotalCanErrors = 100;
            }

            this.playbackService = playbackService;
            this.playbackService.ModuleUpdated += PlaybackService_ModuleUpdated;
            this.playbackService.PlaybackStateChanged += PlaybackService_PlaybackStateChanged;
            this.playbackService.CanBusStatisticUpdated += PlaybackService_CanBusStatisticUpdated;
            Modules = new ObservableCollection<SnapshotModule>();
            DataSeries = new List<SnapshotBusStatistics>();

            // Loads channels from the statistics the service already holds when this object is
            // created.
            SetupChannelViewModels();
        }

        private void PlaybackService_CanBusStatisticUpdated(object sender, SnapshotCanBusStatisticsUpdatedEventArgs e)
        {
            foreach (SnapshotBusStatistics statistic in e.Statistics)
            {
                // Statistics without a value are skipped. All others go to Double.Parse, which
                // needs numeric text in the current culture.
                if (statistic.Average == Strings.STR_NA || statistic.Current == Strings.STR_NA)
                {
                    continue;
                }

                // The three graphed parameters store their average, while the error parameter
                // stores its current value as the total. All four forward their current value, but
                // only load and the voltages have channels, so an error update only moves
                // xAxisMin.
                switch (statistic.ParameterId)
                {
                    case BusStatsParamId.CANHIGHVO:
                        AverageVoltageHigh = Double.Parse(statistic.Average);
                        UpdateCanBusStatisticsGraphs(e.TimestampTicks, statistic.ParameterId, Double.Parse(statistic.Current));
                        break;
                    case BusStatsParamId.CANLOWVO:
                        AverageVoltageLow = Double.Parse(statistic.Average);
                        UpdateCanBusStatisticsGraphs(e.TimestampTicks, statistic.ParameterId, Double.Parse(statistic.Current));
                        break;
                    case BusStatsParamId.LOAD:
                        AverageBusLoad = Double.Parse(statistic.Average);
                        UpdateCanBusStatisticsGraphs(e.TimestampTicks, statistic.ParameterId, Double.Parse(statistic.Current));
                        break;
                    case BusStatsParamId.ERR:
                        TotalCanErrors = Double.Parse(statistic.Current);
                        UpdateCanBusStatisticsGraphs(e.TimestampTicks, statistic.ParameterId, Double.Parse(statistic.Current));
                        break;
                    default:
                        break;
                }
            }
        }

        #region Graph Control Methods       
        private void AddStatisticToDataSeries(long timeStampTicks, SnapshotBusStatistics statistic)
        {
            lock (channelViewModels)
            {
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    // Only bus load and the two voltages are graphed, and any other parameter
                    // returns before a channel is made.
                    if (statistic.ParameterId != BusStatsParamId.LOAD
                        && statistic.ParameterId != BusStatsParamId.CANLOWVO
                        && statistic.ParameterId != BusStatsParamId.CANHIGHVO)
                    {
                        return;
                    }

                    // The first statistic of a parameter creates its channel, even when its
                    // current value turns out not to be numeric below.
                    if (DataSeries.SingleOrDefault(o => o.ParameterId == statistic.ParameterId) == null)
                    {
                        AddStatisticToDataSeries(statistic);
                    }

                    PlaybackCanBusStatisticGraphDataChannelViewModel channelViewModel = ChannelViewModels.SingleOrDefault(o => o.Statistic.ParameterId == statistic.ParameterId);


                    if (channelViewModel == null)
                    {
                        return;
                    }

                    double curr;
                    if (!Double.TryParse(statistic.Current, out curr))
                    {
                        return;
                    }

                    // Voltage channels start at 0 to 5 V with no auto range. A reading above both
                    // 5 and the current top widens the range to one volt past the reading, e.g.
                    // 7.2 V gives 0 to 8.2. Lower readings never shrink it back.
                    if (channelViewModel != null && (statistic.ParameterId == BusStatsParamId.CANHIGHVO || statistic.ParameterId == BusStatsParamId.CANLOWVO)
                        && curr > 5 && curr > channelViewModel.YVisibleRange.Max)
                    {
                        // Dynamic scale when not within 5V limit.
                        channelViewModel.YVisibleRange = new DoubleRange(0, curr + 1);
                    }

                    // The x value is the statistic's raw tick count, not an offset from the start.
                    AppendDataSeriesValue(timeStampTicks, statistic, channelViewModel.ChannelDataSeries);
                });
            }
        }

        private void AppendDataSeriesValue(long xValueNew, SnapshotBusStatistics statistic, Abt.Controls.SciChart.Model.DataSeries.IXyDataSeries<long, double> dataseries)
        {
            double yValue;
            // Text that does not parse adds no point.
            if (!Double.TryParse(statistic.Current, out yValue))
            {
                return;
            }

            dataseries.Append(xValueNew, yValue);
        }

        private void AddStatisticToDataSeries(SnapshotBusStatistics statistic)
        {
            DataSeries.Add(statistic);
            // Load is plotted in percent from 0 to 15 and always auto-ranges, while the voltages
            // are fixed at 0 to 5 V. Colors cycle through the list by channel count.
            PlaybackCanBusStatisticGraphDataChannelViewModel channelViewModel
                = new PlaybackCanBusStatisticGraphDataChannelViewModel(GraphColors.ColorList[channelViewModels.Count % GraphColors.ColorList.Length])
                {
                    ParameterId = (int)statistic.ParameterId,
                    ChannelName = statistic.Statistic,
                    Statistic = statistic,
                    ChannelUnits = statistic.ParameterId == BusStatsParamId.LOAD ? "%" : "V",
                    AutoRange = statistic.ParameterId == BusStatsParamId.LOAD ? AutoRange.Always : AutoRange.Never,
                    YVisibleRange = statistic.ParameterId == BusStatsParamId.LOAD ? new DoubleRange(0, 15) : new DoubleRange(0, 5)
                };

            ChannelViewModels.Add(channelViewModel);
        }
        #endregion

        #region Event Handlers
        void PlaybackService_PlaybackStateChanged(object sender, EventArgs e)
        {
            if (!playbackService.InPlaybackMode)
            {
                CleanupChannels();
            }

            // Play and pause are checked after the mode test, so one event can both clear the
            // channels and then handle play.
            if (playbackService.IsPlaying)
            {
                HandleIsPlayingState();
            }
            else if (playbackService.IsPaused)
            {
                wasPaused = true;
            }
        }

        private void HandleIsPlayingState()
        {
            // A play that follows a pause only clears the flag, keeping the existing channels and
            // points. Any other start clears the channels and reloads them from the service's
            // recorded statistics.
            if (wasPaused)
            {
                wasPaused = false;
                return;
            }

            // CheckBeginInvokeOnUI clears at once on the UI thread but queues the clear otherwise,
            // and SetupChannelViewModels rebuilds only when it finds the channel collection empty.
            CleanupChannels();
            SetupChannelViewModels();
        }
        #endregion

        private void CleanupChannels()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // The module list is cleared too, so the grid starts empty and refills from module
                // updates during play.
                Modules?.Clear();
                DataSeries?.Clear();
                ChannelViewModels?.Clear();
            });
        }

        private void PlaybackService_ModuleUpdated(object sender, SnapshotModuleDataUpdatedEventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Modules are matched by their Id against the update's ModuleId.
                SnapshotModule module = modules.FirstOrDefault(o => o.Id == e.Module.ModuleId);

                // The first update for an unknown module during play copies the service's modules
                // that the grid does not list yet into the grid collection.
                if (module == null && playbackService.IsPlaying)
                {
                    foreach (SnapshotModule playbackModule in playbackService.Modules.Where(o => !modules.Contains(o)))
                    {
                        modules.Add(playbackModule);
                    }
                    module = modules.FirstOrDefault(o => o.Id == e.Module.ModuleId);
                }

                if (module == null)
                {
                    return;
                }

                if (module?.ModuleData == null)
                {
                     module.ModuleData = new Dictionary<long, SnapshotModuleData>();
                }

                // Only the first data for a given timestamp is stored. A repeated timestamp is
                // ignored here but is still passed to UpdateTimeStampItems.
                if (!module.ModuleData.ContainsKey(e.Timestamp))
                {
                    module.ModuleData.Add(e.Timestamp, e.Module);
                }

                module.UpdateTimeStampItems(e.Module);

                // Flipping the flag always changes its value, so every update that finds a module
                // needing refresh produces a change for bindings. The auto property raises nothing
                // by itself.
                if (Modules.FirstOrDefault(ecu => ecu.UpdateNeeded) != null)
                {
                    UpdateModuleGrid = !UpdateModuleGrid;
                    RaisePropertyChanged(() => UpdateModuleGrid);
                }
            });
        }

        private void OnViewActivated()
        {
        }

        private void SetupChannelViewModels()
        {
            // Returns early while any channel exists, so callers must clear the channels first to
            // get a reload.
            if (ChannelViewModels != null && ChannelViewModels.Count > 0)
            {
                return;
            }
            // min and max are recorded ticks, as the points and the range set during play are.
            // With no statistics no channels exist, so no range is ever set.
            long min = long.MaxValue;
            long max = 0;
            ChannelViewModels = new ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel>();

            // Each recorded statistic is added in order, and min and max cover every one of them,
            // including error statistics that get no channel. For example, ticks of 500,000,000,
            // 700,000,000 and 600,000,000 give a range of 500,000,000 to 700,000,000.
            foreach (SnapshotBusStatistics busStatistic in playbackService.BusStatistics)
            {
                AddStatisticToDataSeries(busStatistic.SystemTimeTicks , busStatistic);

                long ticks = busStatistic.SystemTimeTicks;
                min = Math.Min(min, ticks);
                max = Math.Max(max, ticks);
            }

            // Sorting happens after every channel exists, so the display order follows the numeric
            // parameter id rather than arrival order.
            ReorderChannels();

            foreach (PlaybackCanBusStatisticGraphDataChannelViewModel channelViewModel in ChannelViewModels)
            {
                channelViewModel.XVisibleRange = new DoubleRange(min, max);
            }

            RaisePropertyChanged(() => DataSeries);
        }

        private void ReorderChannels()
        {
            // Reorder channels by parameter id.
            List<PlaybackCanBusStatisticGraphDataChannelViewModel> list = ChannelViewModels.OrderBy(x => x.ParameterId).ToList();
            // The same collection is refilled in place, keeping the instance that the lock
            // statements use and that bindings hold.
            ChannelViewModels.Clear();

            foreach (PlaybackCanBusStatisticGraphDataChannelViewModel channel in list)
            {
                ChannelViewModels.Add(channel);
            }
        }

        private void OnViewDeactivated()
        {
        }

        private void UpdateCanBusStatisticsGraphs(long timerTicks, BusStatsParamId parameterId, double currentValue)
        {
            lock (channelViewModels)
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // The window trails by ten seconds only once the timestamp exceeds 200,000,000
                    // ticks. At 350,000,000 the range is 250,000,000 to 350,000,000, while at
                    // 150,000,000 it starts at the service's StartTimestamp.
                    var timerDateTime = TimeSpan.FromTicks(timerTicks - TimeSpan.FromSeconds(GraphWindowSeconds).Ticks);
                    xAxisMin =  timerDateTime.TotalSeconds > GraphWindowSeconds ? timerTicks - TimeSpan.FromSeconds(GraphWindowSeconds).Ticks : playbackService.StartTimestamp;

                    // Channels are found by the parameter id stored on them as an int, and the
                    // error parameter finds none.
                    PlaybackCanBusStatisticGraphDataChannelViewModel channelViewModel = channelViewModels.FirstOrDefault(channel => channel.ParameterId == (int)parameterId);

                    if (channelViewModel == null)
                    {
                        return;
                    }

                    channelViewModel.CurrentValue = currentValue;
                    // The range ends at the latest timestamp, so the visible window follows
                    // playback.
                    channelViewModel.XVisibleRange = new DoubleRange(xAxisMin, timerTicks);
                });
            }
        }
    }
}
