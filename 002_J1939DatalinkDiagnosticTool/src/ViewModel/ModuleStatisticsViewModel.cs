/*
 * Feeds a live chart and its summary bindings with CAN bus statistics while a connection is up.
 * Construction picks three extended statistics from the bus statistics service: diagnostic
 * protocol stats, high voltage and low voltage. It then subscribes to connection and module events
 * and starts graphing at once if already connected. While graphing, two sources write to each
 * channel's data series on the UI thread: statistics-updated events append parsed samples, and a
 * 50 ms timer re-appends each channel's last value and slides the X window. Disconnecting detaches
 * the event, stops the timer and clears the channels, which the next connection rebuilds.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Helper;
using J1939DatalinkDiagnosticTool.Services;
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    ///<summary>
    ///Providers data to the view for CAN bus Statistics
    ///</summary>
    public class ModuleStatisticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Width of the visible X window in Environment.TickCount units (milliseconds), so the
        /// chart shows the last 10 seconds.
        /// </summary>
        private const int XAxisRange = 10000;
        /// <summary>
        /// Passed as the size argument to every CanBusGraphDataChannelViewModel built in
        /// CreateGraphChannels.
        /// </summary>
        private const int Size = 3000;
        /// <summary>
        /// Period in milliseconds of the timer that drives OnTick, about 20 ticks per second while
        /// graphing.
        /// </summary>
        private const uint TimerInterval = 50u;

        /// <summary>
        /// Headers setups for Statistic control on the 
        /// Module Statistic tab
        /// </summary>
        public string TotalCanErrorsHeader => Strings.TotalCanErrors + ":";
        /// <summary>
        /// Header properties append a colon to the localized label text; they are computed on each
        /// read and raise no change notifications.
        /// </summary>
        public string AverageBusLoadHeader => Strings.AverageBusload + ":";
        public string AverageVoltageHighHeader => Strings.AverageCanHighVoltage + ":";
        
        public string AverageVoltageLowHeader => Strings.AverageCanLowVoltage + ":";

        private double totalCanErrors;
        /// <summary>
        /// Set stores the value and raises PropertyChanged only when it differs from the current
        /// one; the three averages below behave the same way.
        /// </summary>
        public double TotalCanErrors
        {
            get
            {
                return totalCanErrors;
            }
            set
            {
                Set(() => TotalCanErrors, ref totalCanErrors, value);
            }
        }


        private double averageBusLoad;
        public double AverageBusLoad
        {
            get
            {
                return averageBusLoad;
            }
            set
            {
                Set(() => AverageBusLoad, ref averageBusLoad, value);
            }
        }

        private double averageVoltageHigh;
        public double AverageVoltageHigh
        {
            get
            {
                return averageVoltageHigh;
            }
            set
            {
                Set(() => AverageVoltageHigh, ref averageVoltageHigh, value);
            }
        }
        

        private double averageVoltageLow;
        public double AverageVoltageLow
        {
            get
            {
                return averageVoltageLow;
            }
            set
            {
                Set(() => AverageVoltageLow, ref averageVoltageLow, value);
            }
        }


        /// <summary>
        /// collection of IEcu
        /// </summary>
        public ObservableCollection<IEcu> modules = new ObservableCollection<IEcu>();
        public ObservableCollection<IEcu> Modules
        {
            get
            {
                return modules;
            }
            set
            {
                // Set returns true only when the reference changes, and then a second
                // PropertyChanged for Modules is raised.
                if (Set(() => Modules, ref modules, value))
                {
                    RaisePropertyChanged(() => Modules);
                }
            }
        }


        /// <summary>
        /// Collection of the Stat channels needed to graph fort he Bus stats.
        /// </summary>
        private ObservableCollection<CanBusGraphDataChannelViewModel> channelViewModels = new ObservableCollection<CanBusGraphDataChannelViewModel>();
        /// <summary>
        /// Replaced wholesale by CreateGraphChannels and emptied by StopGraphing; an empty
        /// collection is the signal that channels must be rebuilt.
        /// </summary>
        public ObservableCollection<CanBusGraphDataChannelViewModel> ChannelViewModels
        {
            get
            {
                return channelViewModels;
            }
            set
            {
                Set(() => ChannelViewModels, ref channelViewModels, value);
            }
        }


        private ICommand clearModuleStatsCommand;
        public ICommand ClearModuleStatsCommand
        {
            get
            {
                // Hands out the relay command built in the constructor, which calls
                // OnClearModuleStats.
                return clearModuleStatsCommand ?? (clearModuleStatsCommand = ClearModuleStatsRelayCommand);
            }
        }


        private ICommand viewActivatedCommand;
        public ICommand ViewActivatedCommand
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance.
                return viewActivatedCommand ?? (viewActivatedCommand = new RelayCommand(OnViewActivated));
            }
        }


        private List<IExtendedStatistics> dataSeries;
        public List<IExtendedStatistics> DataSeries
        {
            get
            {
                return dataSeries;
            }
            set
            {
                // Stores a copy of the assigned list and keeps null as null, so later changes to
                // the caller's list do not reach this view model; Adds made through the getter do
                // change the stored copy, which CreateDataSeries relies on.
                Set(() => DataSeries, ref dataSeries, value != null ? value.ToList() : value);
            }
        }

        private RelayCommand ClearModuleStatsRelayCommand;
        private IBusStatisticsService busStatisticsService;
        private IModuleService moduleService;
        private IConnectionService connectionService;
        private Timer timer;
        private bool firstLoad;

        /// <summary>
        /// Instantiate an instance of the Module Statistic Viewm Model
        /// </summary>
        /// <param name="busStatisticsService"></param>
        /// <param name="moduleService"></param>
        /// <param name="connectionService"></param>
        public ModuleStatisticsViewModel(IBusStatisticsService busStatisticsService, IModuleService moduleService, IConnectionService connectionService)
        {
            Modules = new ObservableCollection<IEcu>();
            RaisePropertyChanged(() => Modules);
            ClearModuleStatsRelayCommand = new RelayCommand(OnClearModuleStats);
            // An infinite due time keeps the timer from firing until StartGraphing calls Change.
            timer = new Timer(OnTick, null, Timeout.Infinite, TimerInterval);

            this.busStatisticsService = busStatisticsService;
            this.moduleService = moduleService;
            this.connectionService = connectionService;

            firstLoad = true;

            // Reads busStatisticsService, so it must stay after the field assignments above.
            CreateDataSeries();

            this.connectionService.ConnectionTypeChanged += ConnectionService_ConnectionTypeChanged;
            this.moduleService.ModulesUpdated += ModuleService_ModulesUpdated;

            // When not yet connected, graphing waits until the ConnectionTypeChanged handler sees
            // Connected.
            if (connectionService.ConnectionType != ConnectionType.Connected) return;

            StartGraphing();
        }

        private void CreateDataSeries()
        {
            DataSeries = new List<IExtendedStatistics>();
            // Each kept statistic becomes one chart channel later; an empty ExtStats leaves
            // DataSeries empty and no channels are drawn.
            foreach (var stat in busStatisticsService.Statistics.ExtStats)
            {
                //-- Create collection for the data series we want to graph at this time.
                if (stat.ParameterId == BusStatsParamId.GET_DIAG_PROT_STATS ||
                    stat.ParameterId == BusStatsParamId.GET_HIGH_VOLTAGE ||
                    stat.ParameterId == BusStatsParamId.GET_LOW_VOLTAGE)
                {
                    DataSeries.Add(stat);
                }
            }
        }

        private void ConnectionService_ConnectionTypeChanged(object sender, ConnectionTypeEventArgs e)
        {
            // Reads the current state from the service rather than from the event args; states
            // other than Disconnecting and Connected are ignored.
            switch (connectionService.ConnectionType)
            {
                case ConnectionType.Disconnecting:
                    firstLoad = true;
                    StopGraphing();
                    break;
                case ConnectionType.Connected:
                    StartGraphing();
                    break;
            }
        }

        private void ModuleService_ModulesUpdated(object sender, ModulesUpdatedEventArgs e)
        {
            // Posted to the UI thread because the event may be raised on another thread and
            // Modules is bound by the view.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Modules = e.Modules;
                // Raised even when the same collection instance arrives, so bindings re-read it
                // after its contents change.
                RaisePropertyChanged(() => Modules);
            });
        }

        private void OnViewActivated()
        {
        }


        /// <summary>
        /// Creates the channels needed for the chart.
        /// </summary>
        private void CreateGraphChannels()
        {
            // Channels are built once per connection; StopGraphing empties the collection to allow
            // a rebuild.
            if (ChannelViewModels != null && ChannelViewModels.Count != 0)
                return;

            var localDataChannels = new List<CanBusGraphDataChannelViewModel>();

            for (int i = 0; i < DataSeries.Count; i++)
            {
                // Colors are picked by index and wrap around: with a four-entry ColorList, the
                // fifth series (i = 4) gets entry 0. Diagnostic protocol stats use percent with
                // auto ranging and a starting 0–15 range; both voltages use volts with a fixed 0–5
                // range that AppendDataSeriesValue can only widen.
                var configuration = DataSeries[i];

                //-- Instantiate channel view modle
                var dataChannelViewModel = new CanBusGraphDataChannelViewModel(Size, GraphColors.ColorList[i % GraphColors.ColorList.Length])
                {
                    ChannelName = configuration.Statistic,
                    Statistic = configuration,
                    ChannelUnits = configuration.ParameterId == BusStatsParamId.GET_DIAG_PROT_STATS ? "%" : "V",
                    AutoRange = configuration.ParameterId == BusStatsParamId.GET_DIAG_PROT_STATS ? AutoRange.Always : AutoRange.Never,
                    YVisibleRange = configuration.ParameterId == BusStatsParamId.GET_DIAG_PROT_STATS ? new DoubleRange(0, 15.0) : new DoubleRange(0, 5)
                    
                };

                localDataChannels.Add(dataChannelViewModel);
            }

            //-- pre-sort:
            localDataChannels.Sort((x, y) => x.Statistic.ParameterId.CompareTo(y.Statistic.ParameterId));

            // After sorting by ParameterId the channel order does not depend on the order in
            // ExtStats; the new collection is assigned first, so the view sees the property change
            // and then one CollectionChanged per add.
            ChannelViewModels = new ObservableCollection<CanBusGraphDataChannelViewModel>();
            foreach (var dataChannel in localDataChannels)
            {
                ChannelViewModels.Add(dataChannel);
            }
        }


        /// <summary>
        /// Clears the comm stats class errors.
        /// </summary>
        private void OnClearModuleStats()
        {
            moduleService.ClearModuleStats();
        }


        /// <summary>
        /// Clears the modules on disconnect
        /// </summary>
        internal void ClearModules()
        {
            moduleService.ClearModules();
        }


        /// <summary>
        /// Update the Module information when found
        /// </summary>
        internal void UpdateModules()
        {
            // Raises a Modules change without replacing the collection, posted to the UI thread,
            // so bindings re-read the current modules.
            DispatcherHelper.CheckBeginInvokeOnUI(
                 () =>
                 {
                     RaisePropertyChanged(() => Modules);
                 });
        }



        /// <summary>
        /// Enable and start the Raw data graphing to take place
        /// </summary>
        private void StartGraphing()
        {
            //-- Create all our needed channels to be viewed on the graph.
            if (ChannelViewModels.Count == 0)
            {
                // On reconnect this relies on StopGraphing's posted Clear having run, otherwise
                // the old channels are kept.
                CreateGraphChannels();
            }

            busStatisticsService.CanBusStatisticsUpdated += BusStatisticsService_CanBusStatisticsUpdated;
            // A due time of 0 fires the first tick immediately, then every TimerInterval
            // milliseconds.
            timer.Change(0, TimerInterval);
        }


        /// <summary>
        /// Stops the Raw data gathering of data
        /// </summary>
        private void StopGraphing()
        {
            busStatisticsService.CanBusStatisticsUpdated -= BusStatisticsService_CanBusStatisticsUpdated;
            // An infinite due time halts further ticks; a tick already posted to the UI thread can
            // still run.
            timer.Change(Timeout.Infinite, (int)TimerInterval);

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Cleared on the UI thread because the collection is bound; the clear is posted,
                // not awaited.
                ChannelViewModels.Clear();
            });
        }

        /// <summary>
        /// Event handler for the CAN BUS of the Bus Statistics updates
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BusStatisticsService_CanBusStatisticsUpdated(object sender, CanBusStatisticUpdatedEventArgs e)
        {
            // Invoke is synchronous, so the raising thread blocks until the UI thread has appended
            // the samples.
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                foreach (var extendedStatistic in e.BusStatistics)
                {
                    // Statistics without a matching channel are skipped; SingleOrDefault throws if
                    // two channels share a ParameterId.
                    var selectedCanStat = ChannelViewModels.SingleOrDefault(o => o.Statistic.ParameterId == extendedStatistic.ParameterId);
                    if (selectedCanStat != null)
                    {
                        // Environment.TickCount is the same millisecond clock OnTick uses, so
                        // event samples and timer samples share one X axis.
                        AppendDataSeriesValue(Environment.TickCount, extendedStatistic, selectedCanStat.ChannelDataSeries);
                    }
                }
            });
        }

        /// <summary>
        /// Provides chart series for graphing from the configuration gathered from the Vehicle info
        /// and the Raw databse source gathered.
        /// </summary>
        /// <param name="xValue"></param>
        /// <param name="configurationItem"></param>
        private void AppendDataSeriesValue(int xValue, IExtendedStatistics configurationItem, IXyDataSeries<double, double> dataseries)
        {
            var rawDataValue = 0.0;
            // Current is text parsed with the current culture; a value that does not parse drops
            // the sample, leaving the previous value for OnTick to repeat.
            var rawResult = Double.TryParse(configurationItem.Current, out rawDataValue);

            if (!rawResult) return;

            //Check to see if we need to update a channel range to encompass the value
            if (configurationItem.ParameterId == BusStatsParamId.GET_LOW_VOLTAGE || configurationItem.ParameterId == BusStatsParamId.GET_HIGH_VOLTAGE)
            {
                // Voltage ranges only grow: a 7.2 V reading against 0–5 becomes 0–8.2, and a later
                // 6.0 V reading leaves 0–8.2 unchanged; readings at or below 5.0 never change the
                // range.
                if (rawDataValue > 5.0)
                {
                    var channel = ChannelViewModels.SingleOrDefault(o => o.Statistic.ParameterId == configurationItem.ParameterId);

                    if (channel != null && rawDataValue > channel.YVisibleRange.Max)
                    {
                        channel.YVisibleRange = new DoubleRange(0.0, rawDataValue + 1.0);
                    }
                }
                
            }

            dataseries.Append(xValue, rawDataValue);
        }


        /// <summary>
        /// Portion that updates the channels for the chart display updates
        /// </summary>
        /// <param name="state"></param>
        private void OnTick(object state)
        {
            // Timer callbacks run on a thread-pool thread, so the update is posted to the UI
            // thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var xValue = Environment.TickCount;

                foreach (var vm in channelViewModels)
                {
                    // Re-appending the last Y value keeps each line advancing between statistic
                    // updates; an empty series yields 0.0, so its first point is 0.
                    var lastValue = vm.ChannelDataSeries.YValues.LastOrDefault();
                    vm.ChannelDataSeries.Append(xValue, lastValue);

                    // Example: a TickCount of 123456 gives a visible X range of 113456 to 123456.
                    var xMin = xValue - XAxisRange;
                    vm.XVisibleRange = new DoubleRange(xMin, xValue);
                }
            });
        }
    }
}
