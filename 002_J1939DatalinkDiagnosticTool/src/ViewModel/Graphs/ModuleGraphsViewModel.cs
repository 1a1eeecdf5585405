using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Helper;
using J1939DatalinkDiagnosticTool.Services;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace J1939DatalinkDiagnosticTool.ViewModel.Graphs
{
    /// <summary>
    /// Represents the ecu graphs view model.
    /// </summary>
    public class ModuleGraphsViewModel : ViewModelBase
    {
        /// <summary>Represents the X axis range.</summary>
        private const int XAxisRange = 10000;

        /// <summary>Represents the size.</summary>
        private const int Size = 6000;

        /// <summary>Represents the <see cref="timer"/> interval in milliseconds.</summary>
        private const uint TimerInterval = 50;

        /// <summary>Represents the data series.</summary>
        private List<IEcu> dataSeries;

        /// <summary>Represents the <see cref="ViewActivatedCommand"/> instance.</summary>
        private RelayCommand viewActivatedCommand;

        /// <summary>Represents the <see cref="ViewDeactivatedCommand"/> instance.</summary>
        private RelayCommand viewDeactivatedCommand;

        /// <summary>Represents the <see cref="System.Threading.Timer"/> instance.</summary>
        private Timer timer;

        /// <summary>Represents the module service instance.</summary>
        private readonly IModuleService moduleService;

        /// <summary>Represents the connection service instance.</summary>
        private readonly IConnectionService connectionService;

        /// <summary>Gets the data series.</summary>
        public List<IEcu> DataSeries
        {
            get => this.dataSeries;
            // The list is copied, so later changes to the caller's list do not reach this
            // property; a null value is stored as null.
            set => this.Set(ref this.dataSeries, value == null ? value : value.ToList());
        }

        /// <summary>
        /// Gets or sets the channel view models.
        /// </summary>
        public ObservableCollection<ModuleGraphDataChannelViewModel> ChannelViewModels
        {
            get => this.channelViewModels;
            set => this.Set(ref this.channelViewModels, value);
        }

        /// <summary>Represents the channel view models.</summary>
        private ObservableCollection<ModuleGraphDataChannelViewModel> channelViewModels = new ObservableCollection<ModuleGraphDataChannelViewModel>();

        /// <summary>
        /// Gets the view activated relay command.
        /// </summary>
        public RelayCommand ViewActivatedCommand => this.viewActivatedCommand ?? (this.viewActivatedCommand = new RelayCommand(this.OnViewActivated));

        /// <summary>
        /// Gets the view deactivated relay command.
        /// </summary>
        public RelayCommand ViewDeactivatedCommand => this.viewDeactivatedCommand ?? (this.viewDeactivatedCommand = new RelayCommand(this.OnViewDeactivated));

        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleGraphsViewModel"/> class.
        /// </summary>
        public ModuleGraphsViewModel(IModuleService moduleService, IConnectionService connectionService)
        {
            // Due time is Timeout.Infinite, so the timer never fires until Start calls Change.
            this.timer = new Timer(this.OnTick, null, Timeout.Infinite, TimerInterval);

            this.moduleService = moduleService;
            this.connectionService = connectionService;

            this.DataSeries = new List<IEcu>();

            // Only modules known at construction are seeded here; the update handler does not add
            // to DataSeries.
            foreach (IEcu m in this.moduleService.Modules)
            {
                this.DataSeries.Add(m);
            }

            this.moduleService.ModulesUpdated += this.ModuleService_ModulesUpdated;
            // Both module events share one handler. A module with an existing channel gets a new
            // point, and an unknown one gets a new channel.
            this.moduleService.ModuleDataUpdated += this.ModuleService_ModulesUpdated;
            this.connectionService.ConnectionTypeChanged += this.ConnectionService_ConnectionTypeChanged;
        }

        /// <summary>
        /// Connection types other than these two leave the timer as it is.
        /// </summary>
        private void ConnectionService_ConnectionTypeChanged(object sender, ConnectionTypeEventArgs e)
        {
            switch (e.ConnectionType)
            {
                case ConnectionType.Connected:
                    this.Start();
                    break;

                case ConnectionType.Disconnecting:
                    this.Stop();
                    break;
            }
        }

        /// <summary>
        /// Handles the modules updated event.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void ModuleService_ModulesUpdated(object sender, ModulesUpdatedEventArgs e)
        {
            // Invoke is synchronous, so the raising thread waits until the bound collection has
            // been changed on the UI thread.
            DispatcherHelper.UIDispatcher.Invoke(
                () =>
                    {
                        foreach (IEcu ecu in e.Modules)
                        {
                            // SingleOrDefault throws if two channels share a source address.
                            // Channels are only created when no match exists, which keeps at most
                            // one per address.
                            var channelViewModel = this.ChannelViewModels.SingleOrDefault(o => o.Ecu.SourceAddress == ecu.SourceAddress);
                            if (channelViewModel != null)
                            {
                                // X uses Environment.TickCount in milliseconds, the same clock as
                                // OnTick, so event points and tick points share one axis.
                                this.AppendDataSeriesValue(Environment.TickCount, ecu, channelViewModel.ChannelDataSeries);
                            }
                            else
                            {
                                // The colour wraps by channel count. For example, with eight
                                // colours the ninth channel reuses the first. No point is added
                                // here, so the first tick repeats the series default of 0.
                                var module = new ModuleGraphDataChannelViewModel(Size, GraphColors.ColorList[this.ChannelViewModels.Count % GraphColors.ColorList.Length])
                                {
                                    ChannelName = ecu.ModuleDescription,
                                    Ecu = ecu,
                                    ChannelUnits = Strings.STR_MESSAGE_DELTA
                                };

                                this.ChannelViewModels.Add(module);
                                this.Start();
                            }
                        }
                    });
        }

        /// <summary>
        /// Called when the [tick].
        /// </summary>
        /// <param name="state">The state.</param>
        private void OnTick(object state)
        {
            // The timer calls back on a thread-pool thread. The work is posted to the UI thread
            // without blocking that thread.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                    {
                        var xValue = Environment.TickCount;

                        foreach (var series in this.channelViewModels)
                        {
                            // Repeating the last Y value keeps the line flat between messages. An
                            // empty series yields 0.
                            var yValue = series.ChannelDataSeries.YValues.LastOrDefault();

                            series.ChannelDataSeries.Append(xValue, yValue);

                            // This shows the last 10000 ms. For example, at tick 50000 the range
                            // is 40000 to 50000.
                            var range = xValue - XAxisRange;
                            series.XVisibleRange = new DoubleRange(range, xValue);
                        }
                    });
        }

        /// <summary>
        /// Invoked when the view is activated.
        /// </summary>
        private void OnViewActivated()
        {
            // After Stop the collection is always empty, so channels are rebuilt from DataSeries
            // on each activation.
            if (this.ChannelViewModels == null || this.ChannelViewModels.Count == 0)
            {
                this.ChannelViewModels = new ObservableCollection<ModuleGraphDataChannelViewModel>();

                for (int i = 0; i < this.DataSeries.Count; i++)
                {
                    var ecu = this.DataSeries[i];

                    // The colour index is the position in DataSeries, wrapping the same way as in
                    // the update handler.
                    var channelViewModel = new ModuleGraphDataChannelViewModel(Size, GraphColors.ColorList[i % GraphColors.ColorList.Length])
                    {
                        ChannelName = ecu.ModuleDescription,
                        Ecu = ecu,
                        ChannelUnits = Strings.STR_MESSAGE_DELTA
                    };

                    this.ChannelViewModels.Add(channelViewModel);
                }
            }

            this.Start();
        }

        /// <summary>
        /// Invoked when the view is deactivated.
        /// </summary>
        private void OnViewDeactivated()
        {
            this.Stop();
        }

        /// <summary>
        /// Starts the graph update process.
        /// </summary>
        private void Start()
        {
            // With no channels the timer is not started. The update handler calls this again when
            // it adds a channel.
            if (this.ChannelViewModels.Count == 0)
            {
                return;
            }

            // A due time of 0 gives an immediate first tick, then one every 50 ms.
            this.timer.Change(0, TimerInterval);
        }

        /// <summary>
        /// Stops the graph update process.
        /// </summary>
        private void Stop()
        {
            this.timer.Change(Timeout.Infinite, TimerInterval);
            // Clearing drops all plotted history. A later activation rebuilds channels only for
            // modules in DataSeries.
            this.ChannelViewModels.Clear();
        }

        /// <summary>
        /// Appends a data point to the series.
        /// </summary>
        /// <param name="xValue">The X value of the data point.</param>
        /// <param name="ecu">The ECU.</param>
        /// <param name="dataseries">The data series.</param>
        private void AppendDataSeriesValue(int xValue, IEcu ecu, IXyDataSeries<double, double> dataseries)
        {
            dataseries.Append(xValue, ecu.MessageTimeStampDelta);
        }
    }
}
