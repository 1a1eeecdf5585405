/*
 * Builds time-series charts of bus load, battery voltage and ECU voltage from the bus statistics
 * snapshots held by the playback service. When the view is activated with no data yet loaded,
 * SetupChannelViewModels walks every snapshot. It creates one channel per parameter ID the first
 * time that ID appears and appends each parsable value as a point on that channel's series. The
 * channels are then sorted by parameter ID, and LoadChartSeries wraps each one in a line series
 * bound to its own Y axis. Leaving playback mode clears the loaded data on the UI thread, so the
 * next activation rebuilds everything.
 */
namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Abt.Controls.SciChart;
    using Abt.Controls.SciChart.Model.DataSeries;
    using Abt.Controls.SciChart.Visuals.RenderableSeries;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Threading;
    using J1939DatalinkDiagnosticTool.Entities;
    using J1939DatalinkDiagnosticTool.Helper;
    using J1939DatalinkDiagnosticTool.Recording;
    using J1939DatalinkDiagnosticTool.Services;
    using Dorvodor.Rp1210Api.Ioctl;

    /// <summary>
    /// The statistics view model
    /// </summary>
    /// <seealso cref="GalaSoft.MvvmLight.ViewModelBase" />
    public class PlaybackCanBusStaticGraphViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The playback service
        /// </summary>
        private readonly IPlaybackService playbackService;

        /// <summary>
        /// The data series
        /// </summary>
        private List<SnapshotBusStatistics> dataSeries;

        /// <summary>
        /// The view activated command
        /// </summary>
        private RelayCommand viewActivatedCommand;

        /// <summary>
        /// Holds one entry per parameter ID that has been charted, sorted by ParameterId once
        /// loading finishes; also used as the lock object while points are added.
        /// </summary>
        private ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel> channelViewModels;

        /// <summary>
        /// The start select time
        /// </summary>
        private string startSelectTime;

        /// <summary>
        /// The end select time
        /// </summary>
        private string endSelectTime;

        /// <summary>
        /// Selection bounds are stored as raw ticks; their setters keep the formatted
        /// StartSelectTime and EndSelectTime strings in step.
        /// </summary>
        private double startSelectTicks;

        private double endSelectTicks;

        #endregion Fields

        #region Properties

        /// <summary>
        /// This is computed, so it raises no change notice of its own; OnViewActivated raises one
        /// after loading.
        /// </summary>
        public bool IsDataAvailable => this.DataSeries != null && this.DataSeries.Count > 0;

        /// <summary>
        /// Gets the chart series.
        /// </summary>
        /// <value>
        /// The chart series.
        /// </value>
        public ObservableCollection<IChartSeriesViewModel> ChartSeries { get; private set; }

        /// <summary>
        /// Gets or sets the data series.
        /// </summary>
        /// <value>
        /// The data series.
        /// </value>
        public List<SnapshotBusStatistics> DataSeries
        {
            get => this.dataSeries;
            // ToList stores a copy of the list that is passed in, so later changes to the caller's
            // list are not seen here; null is stored as null.
            set => this.Set(ref this.dataSeries, value?.ToList());
        }

        /// <summary>
        /// Gets or sets the channel view models.
        /// </summary>
        /// <value>
        /// The channel view models.
        /// </value>
        public ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel> ChannelViewModels
        {
            get => this.channelViewModels;
            set => this.Set(ref this.channelViewModels, value);
        }

        /// <summary>
        /// Gets the view activated command.
        /// </summary>
        /// <value>
        /// The view activated command.
        /// </value>
        public RelayCommand ViewActivatedCommand => this.viewActivatedCommand ?? (this.viewActivatedCommand = new RelayCommand(this.OnViewActivated));

        /// <summary>
        /// Gets the start select time.
        /// </summary>
        /// <value>
        /// The start select time.
        /// </value>
        public string StartSelectTime
        {
            get => this.startSelectTime;
            set => this.Set(ref this.startSelectTime, value);
        }

        /// <summary>
        /// Gets the end select time.
        /// </summary>
        /// <value>
        /// The end select time.
        /// </value>
        public string EndSelectTime
        {
            get => this.endSelectTime;
            set => this.Set(ref this.endSelectTime, value);
        }

        public double StartSelectTicks
        {
            get => this.startSelectTicks;
            internal set
            {
                // Converts ticks to seconds before formatting; for example, 15,000,000 ticks
                // become 1.5 seconds. The string is set first, so both notices are raised by the
                // time the ticks value changes.
                this.StartSelectTime = TimeStampFormatting.FormatTimeStamp(TimeSpan.FromTicks((long)value).TotalSeconds, true);
                this.startSelectTicks = value;
                RaisePropertyChanged(nameof(StartSelectTicks));
            }
        }

        public double EndSelectTicks
        {
            get => this.endSelectTicks;
            internal set
            {
                this.EndSelectTime = TimeStampFormatting.FormatTimeStamp(TimeSpan.FromTicks((long)value).TotalSeconds, true);
                this.endSelectTicks = value;
                RaisePropertyChanged(nameof(EndSelectTicks));
            }
        }

        #endregion Properties

        public PlaybackCanBusStaticGraphViewModel(IPlaybackService playbackService)
        {
            this.playbackService = playbackService;

            // Only a switch out of playback mode is acted on, by clearing the channels.
            this.playbackService.PlaybackStateChanged += this.PlaybackService_PlaybackStateChanged;

            // Starting with an empty list makes the first OnViewActivated call load the data.
            this.DataSeries = new List<SnapshotBusStatistics>();
        }

        #region Event Handlers

        private void PlaybackService_PlaybackStateChanged(object sender, EventArgs e)
        {
            if (!this.playbackService.InPlaybackMode)
            {
                this.CleanupChannels();
            }
        }

        #endregion Event Handlers

        #region Methods

        /// <summary>
        /// Both the snapshot list and the channel collection are emptied, so that the next view
        /// activation passes the empty check and loads the data again.
        /// </summary>
        private void CleanupChannels()
        {
            // Runs at once on the UI thread; from any other thread, the work is queued and this
            // method returns before the lists are cleared.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                this.DataSeries?.Clear();
                this.ChannelViewModels?.Clear();
            });
        }

        /// <summary>
        /// Called when [view activated].
        /// </summary>
        private void OnViewActivated()
        {
            // Data is loaded only while no snapshot has been kept, so activating the view again
            // after a load does not add duplicate points.
            if (this.dataSeries == null || this.dataSeries.Count == 0)
            {
                this.SetupChannelViewModels();
                this.LoadChartSeries();
            }

            RaisePropertyChanged(nameof(this.IsDataAvailable));
        }

        private void LoadChartSeries()
        {
            this.ChartSeries = new ObservableCollection<IChartSeriesViewModel>();

            // Must run after SetupChannelViewModels; otherwise channelViewModels is null and the
            // loop throws.
            foreach (var statisticChannel in this.channelViewModels)
            {
                // The Y axis ID is the channel's position in the sorted collection, so the first
                // channel uses axis "0", the second "1", and so on.
                var line = new FastLineRenderableSeries
                {
                    AntiAliasing = false,
                    IsDigitalLine = true,
                    SeriesColor = statisticChannel.SeriesColor,
                    StrokeThickness = 2,
                    YAxisId = this.channelViewModels.IndexOf(statisticChannel).ToString()
                };

                // The collection is replaced rather than cleared, so the explicit change notice
                // below is what makes the view pick up the new series.
                this.ChartSeries.Add(new ChartSeriesViewModel(statisticChannel.ChannelDataSeries, line));
            }

            RaisePropertyChanged(() => ChartSeries);
        }

        /// <summary>
        /// Setups the channel view models.
        /// </summary>
        private void SetupChannelViewModels()
        {
            // A non-empty channel collection means the data is already loaded, so nothing is
            // rebuilt.
            if (this.ChannelViewModels != null && this.ChannelViewModels.Count > 0)
            {
                return;
            }
            // This must be assigned before the loop, because AddStatisticDataToDataSeries locks on
            // this field.
            this.ChannelViewModels = new ObservableCollection<PlaybackCanBusStatisticGraphDataChannelViewModel>();

            foreach (var statistic in this.playbackService.BusStatistics)
            {
                this.AddStatisticDataToDataSeries(statistic);
            }

            // Channels are created in the order their IDs first appear, so sorting gives a fixed
            // order by parameter ID.
            this.ReorderChannels();

            // Adding to a List raises no notice, so DataSeries is announced by hand.
            RaisePropertyChanged(() => DataSeries);
        }

        private void ReorderChannels()
        {
            var sortedList = this.ChannelViewModels.OrderBy(x => x.ParameterId).ToList();
            // The same collection instance is cleared and filled again instead of being replaced,
            // so views bound to it stay attached.
            this.ChannelViewModels.Clear();

            foreach (var dataChannel in sortedList)
            {
                this.ChannelViewModels.Add(dataChannel);
            }
        }

        /// <summary>
        /// Adds the statistic data to the data series.
        /// </summary>
        /// <param name="statistic">The statistic.</param>
        private void AddStatisticDataToDataSeries(SnapshotBusStatistics statistic)
        {
            lock (this.channelViewModels)
            {
                // Invoke blocks until the delegate has run on the UI thread, so points are
                // appended in snapshot order.
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    // Only bus load, battery voltage and ECU voltage are charted; any other
                    // parameter is dropped here.
                    if (statistic.ParameterId != BusStatsParamId.BusLoad_Percent &&
                        statistic.ParameterId != BusStatsParamId.BatteryVoltage_Volts &&
                        statistic.ParameterId != BusStatsParamId.ECUVoltage_Volts)
                    {
                        return;
                    }

                    // DataSeries keeps only the first snapshot seen for each parameter, and that
                    // first sighting is what creates the channel. There is therefore at most one
                    // match, which SingleOrDefault requires.
                    if (this.DataSeries.SingleOrDefault(o => o.ParameterId == statistic.ParameterId) == null)
                    {
                        this.AddStatisticToDataSeries(statistic);
                    }

                    var parameterChannel = this.ChannelViewModels.SingleOrDefault(o => o.Statistic.ParameterId == statistic.ParameterId);

                    if (parameterChannel == null)
                    {
                        return;
                    }

                    // A snapshot whose Current text is not a number adds no point, but its channel
                    // is still created above.
                    if (!double.TryParse(statistic.Current, out double newvalue))
                    {
                        return;
                    }

                    this.AppendDataSeriesValue(statistic.SystemTimeTicks, statistic, parameterChannel.ChannelDataSeries);
                });
            }
        }

        /// <summary>
        /// Appends the data series value.
        /// </summary>
        /// <param name="xValueNew">The x value new.</param>
        /// <param name="statistic">The statistic.</param>
        /// <param name="dataseries">The dataseries.</param>
        private void AppendDataSeriesValue(long xValueNew, SnapshotBusStatistics statistic, IXyDataSeries<long, double> dataseries)
        {
            if (!double.TryParse(statistic.Current, out double yValueNew))
            {
                return;
            }

            // X values are offset from the playback start; for example, a snapshot at 5,000 with a
            // start of 1,000 is plotted at 4,000, which falls inside the channel's XVisibleRange
            // of 0 to (end − start).
            var newDataPoint = xValueNew - this.playbackService.StartTimestamp;

            dataseries.Append(newDataPoint, yValueNew);
        }

        /// <summary>
        /// Adds the statistic to data series.
        /// </summary>
        /// <param name="statistic">The statistic.</param>
        private void AddStatisticToDataSeries(SnapshotBusStatistics statistic)
        {
            this.DataSeries.Add(statistic);

            // Colours are picked by how many channels exist at that moment and wrap with the
            // modulo. They therefore follow first-appearance order, not the sorted order.
            var newDataViewModel = new PlaybackCanBusStatisticGraphDataChannelViewModel(GraphColors.ColorList[this.channelViewModels.Count % GraphColors.ColorList.Length])
            {
                ParameterId = (int)statistic.ParameterId,
                ChannelName = statistic.Statistic,
                Statistic = statistic,
                ChannelUnits = statistic.ParameterId == BusStatsParamId.BusLoad_Percent ? "%" : "V",
                YVisibleRange = statistic.ParameterId == BusStatsParamId.BusLoad_Percent ? new DoubleRange(0, 15) : new DoubleRange(0, 5),
                XVisibleRange = new DoubleRange(0, this.playbackService.EndTimestamp - this.playbackService.StartTimestamp)
            };

            // The new channel is added unsorted; ReorderChannels sorts the collection after every
            // snapshot has been processed.
            this.ChannelViewModels.Add(newDataViewModel);
        }

        #endregion Methods
    }
}
