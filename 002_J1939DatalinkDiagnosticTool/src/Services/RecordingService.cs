/*
 * Records snapshots of module states and CAN bus statistics into a Recorder while a recording
 * runs, and passes the recorder's progress on to the rest of the application. StartRecording
 * copies the current modules, builds the file name and header, attaches handlers and starts the
 * recorder. From then on, module and statistics update events append timestamped entries. A
 * one-second timer fills gaps when no module updates arrive and raises ElapsedTimeChanged on every
 * tick. StopRecording fills in the header, awaits the recorder's stop and detaches the handlers.
 * The module collection is locked on every path here that iterates it.
 */
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class RecordingService : IRecordingService
    {
        #region Readonly & Static Fields

        /// <summary>
        /// Created once per service and reused for every recording, which is why its Modules list
        /// is cleared at each start.
        /// </summary>
        private readonly Recorder recorder;

        private readonly IModuleService moduleService;

        private readonly IBusStatisticsService busStatisticsService;

        #endregion Readonly & Static Fields

        #region Constructors

        /// <summary>
        /// The WriteDataStatusChanged subscription is made here rather than in AddEventHandlers, so
        /// it stays attached across recordings and StopRecording never removes it.
        /// </summary>
        public RecordingService(IModuleService moduleService, IBusStatisticsService busStatisticsService)
        {
            this.moduleService = moduleService;
            this.busStatisticsService = busStatisticsService;

            this.recorder = new Recorder();
            this.recorder.WriteDataStatusChanged += this.OnWriteDataStatusChanged;
        }

        #endregion Constructors

        #region Events

        public event EventHandler<StringEventArgs> WriteDataStatusChanged;

        public event EventHandler ElapsedTimeChanged;

        public event EventHandler RecordingStarted;

        public event EventHandler RecordingStopped;

        #endregion Events

        #region Properties

        /// <summary>
        /// Milliseconds that have elapsed since the snapshot recording has started.
        /// </summary>
        public int ElapsedTime => this.recorder.RecordingLength;

        public bool IsRecording => this.recorder.Recording;

        #endregion Properties

        /// <summary>
        /// This method is async void, so callers cannot await it; the SavingRecordingDataComplete
        /// message marks the end of the save. The header's stop time and elapsed time are captured
        /// before Stop runs. Handlers are detached even when no recording was running, and removing
        /// a handler that is not attached has no effect.
        /// </summary>
        public async void StopRecording()
        {
            if (this.recorder.Recording)
            {
                Messenger.Default.Send(new NotificationMessage(NotificationTokens.SavingRecordingData));
                this.recorder.Header.StopRecordTime = DateTime.Now.ToString();
                this.recorder.Header.ElapsedTime = this.ElapsedTime;
                await this.recorder.Stop();
                Messenger.Default.Send(new NotificationMessage(NotificationTokens.SavingRecordingDataComplete));
            }

            this.RemoveStatisticsUpdateEventHandlers();
            this.RemoveRecordingEventHandlers();
        }

        #region Methods

        /// <summary>
        /// Removes only the data-source subscriptions; RemoveRecordingEventHandlers removes the
        /// recorder's own events.
        /// </summary>
        private void RemoveStatisticsUpdateEventHandlers()
        {
            this.moduleService.ModuleDataUpdated -= this.ModuleService_ModulesUpdated;
            this.busStatisticsService.CanBusStatisticsUpdated -= this.BusStatisticsService_CanBusStatisticsUpdated;
        }

        const int MaxRecordingLength = 7200000; // 120 mins

        /// <summary>
        /// Does nothing if a recording is already running. The file name carries the start time
        /// down to hundredths of a second, with trailing zeros dropped by FF, and the file is
        /// placed in the configured recordings folder.
        /// </summary>
        public void StartRecording()
        {
            if (this.recorder.Recording)
            {
                return;
            }

            var recordingLocation = ViewModelLocator.SettingsViewModel.RecordingsLocation;

            this.recorder.MaxRecordingLength = MaxRecordingLength;
            var timeStamp = $"Recording_CCBDT_{DateTime.Now:ddMMyyyy_HH_mm_ss_FF}";
            this.recorder.RecordingName = System.IO.Path.Combine(recordingLocation, $"{timeStamp}.rec");

            this.recorder.Header = new SnapshotHeader(Strings.AppTitleTorlalor)
            {
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                StartRecordTime = DateTime.Now.ToString(),
            };

            this.recorder.Modules.Clear();
            // Resetting this to now keeps the timer from forcing an update in the first second. If
            // it stayed at its initial long.MaxValue, the elapsed ticks would be negative and the
            // timer would not fill gaps until a module update arrived.
            this.lastModuleUpdateTime = DateTime.Now.Ticks;
            // Uses the same lock object as the update handlers and the timer, so these paths do
            // not iterate the modules at the same time.
            lock (this.moduleService.Modules)
            {
                foreach (IEcu module in this.moduleService.Modules)
                {
                    SnapshotModule snapshotModule = new SnapshotModule(module.SourceAddress, module.ModuleDescription, module.Channel);
                    // NAME details are copied only when the module has a NAME; otherwise the
                    // snapshot keeps just the address, description and channel.
                    if (module.NAME != null)
                    {
                        snapshotModule.ArbitraryAddressCapable = module.NAME.ArbitraryAddressCapable;
                        snapshotModule.IndustryGroup = module.NAME.IndustryGroup.Description;
                        snapshotModule.Manufacturer = module.NAME.Manufacturer.ManufacturerString;
                        snapshotModule.SerialNumber = module.NAME.SerialNumber;
                        snapshotModule.ClaimAddressFirstTimeStamp = module.ClaimAddressFormattedMessageFirstTimestamp;
                        snapshotModule.ClaimAddressCurrentTimeStamp = module.ClaimAddressCurrentFormattedMessageTimestamp;
                        snapshotModule.ClaimAddressTimestampDeltaInSeconds = module.ClaimAddressMessageTimestampDeltaInSeconds;
                    }

                    this.recorder.Modules.Add(snapshotModule);
                }
            }

            // Creates the folder on first use; CreateDirectory also creates any missing parent
            // folders.
            if (!System.IO.Directory.Exists(recordingLocation))
            {
                System.IO.Directory.CreateDirectory(recordingLocation);
            }

            // Handlers are attached after the setup that can throw, so a failed start leaves none
            // behind, and before the recorder starts so its RecordingStarted event is not missed.
            this.AddEventHandlers();
            this.recorder.Start();
        }

        public string GetRecordingFileName()
        {
            // Returns only the file name with its extension, without the folder path.
            return new System.IO.FileInfo(this.recorder.RecordingName).Name;
        }

        /// <summary>
        /// Holds the tick count from the first GetTimestamp call of a recording. It is null until
        /// then and is reset to null when a recording stops.
        /// </summary>
        private int? startTickCount;

        /// <summary>
        /// Returns milliseconds since the first call and tolerates one wrap of
        /// Environment.TickCount. Masking off the sign bit keeps counts between 0 and int.MaxValue.
        /// After a wrap the difference is negative, so the time is rebuilt from both sides of the
        /// wrap: a start of 2,147,483,000 and a current count of 500 give 500 + (2,147,483,647 -
        /// 2,147,483,000) = 1,147.
        /// </summary>
        private int GetTimestamp()
        {
            int currentTickCount = Environment.TickCount & int.MaxValue;
            if (!this.startTickCount.HasValue)
            {
                this.startTickCount = currentTickCount;
            }

            int timeStamp = currentTickCount - this.startTickCount.Value;
            if (timeStamp >= 0)
            {
                return timeStamp;
            }

            return currentTickCount + (int.MaxValue - this.startTickCount.Value);
        }
        /// <summary>
        /// Every handler added here is removed by one of the two Remove methods when StopRecording
        /// runs.
        /// </summary>
        private void AddEventHandlers()
        {
            this.recorder.RecordingStarted += this.SnapshotRecorder_RecordingStarted;
            this.recorder.RecordingStopped += this.SnapshotRecorder_RecordingStopped;
            this.recorder.RecordingStopping += this.SnapshotRecorder_RecordingStopping;
            this.moduleService.ModuleDataUpdated += this.ModuleService_ModulesUpdated;
            this.busStatisticsService.CanBusStatisticsUpdated += this.BusStatisticsService_CanBusStatisticsUpdated;
        }

        /// <summary>
        /// Each statistics update appends one entry per extended statistic, and all entries share
        /// the event's timestamp in both SystemTimeTicks and Timestamp. Events that arrive when no
        /// recording is running are dropped.
        /// </summary>
        private void BusStatisticsService_CanBusStatisticsUpdated(object sender, CanBusStatisticUpdatedEventArgs e)
        {
            if (!this.recorder.Recording)
            {
                return;
            }

            lock (this.busStatisticsService.Statistics)
            {
                foreach (IExtendedStatistics statistics in this.busStatisticsService.Statistics.ExtStats)
                {
                    SnapshotBusStatistics snapshotStats = new SnapshotBusStatistics
                    {
                        SystemTimeTicks = e.TimeStampTicks,
                        ParameterId = statistics.ParameterId,
                        Statistic = statistics.Statistic,
                        Current = statistics.Current,
                        Min = statistics.Min,
                        Max = statistics.Max,
                        Average = statistics.Average,
                        Timestamp = e.TimeStampTicks,
                        StatisticClimbing = statistics.StatisticClimbing,
                        StartClimbingTimestamp = statistics.StartClimbingTimestamp,
                        CurrentClimbingTimestamp = statistics.CurrentClimbingTimestamp
                    };

                    this.recorder.BusStatistics.Add(snapshotStats);
                }
            }
        }

        /// <summary>
        /// Ticks of the last module snapshot; the timer compares against this value to decide
        /// whether a forced update is needed.
        /// </summary>
        private long lastModuleUpdateTime = long.MaxValue;

        /// <summary>
        /// Stamps every current module with the event's timestamp and records the update time, so
        /// the timer skips its gap fill.
        /// </summary>
        private void ModuleService_ModulesUpdated(object sender, ModulesUpdatedEventArgs e)
        {
            if (!this.recorder.Recording)
            {
                return;
            }

            this.lastModuleUpdateTime = DateTime.Now.Ticks;
            lock (this.moduleService.Modules)
            {
                foreach (IEcu module in this.moduleService.Modules)
                {
                    this.UpdateModules(e.TimeStampTicks, module);
                }
            }
        }

        /// <summary>
        /// Finds the snapshot entry by source address, description and channel, and adds a new
        /// entry for modules that appeared after the recording started. Data is keyed by timestamp
        /// ticks, so a second update with the same timestamp is ignored and does not overwrite the
        /// first.
        /// </summary>
        private void UpdateModules(long timeStampTicks, IEcu module)
        {
            if (!this.recorder.Recording)
            {
                return;
            }

            this.lastModuleUpdateTime = DateTime.Now.Ticks;
            SnapshotModule snapshotModule = this.recorder.Modules.FirstOrDefault(o => o.SourceAddress == module.SourceAddress && o.ModuleDescription == module.ModuleDescription && o.Channel == module.Channel);
            if (snapshotModule == null)
            {
                snapshotModule = new SnapshotModule(module.SourceAddress, module.ModuleDescription, module.Channel);
                this.recorder.Modules.Add(snapshotModule);
            }

            if (module.NAME != null)
            {
                snapshotModule.ArbitraryAddressCapable = module.NAME.ArbitraryAddressCapable;
                snapshotModule.IndustryGroup = module.NAME.IndustryGroup.Description;
                snapshotModule.Manufacturer = module.NAME.Manufacturer.ManufacturerString;
                snapshotModule.SerialNumber = module.NAME.SerialNumber;
                snapshotModule.ClaimAddressFirstTimeStamp = module.ClaimAddressFormattedMessageFirstTimestamp;
                snapshotModule.ClaimAddressCurrentTimeStamp = module.ClaimAddressCurrentFormattedMessageTimestamp;
                snapshotModule.ClaimAddressTimestampDeltaInSeconds = module.ClaimAddressMessageTimestampDeltaInSeconds;
            }

            if (snapshotModule.ModuleData == null)
            {
                snapshotModule.ModuleData = new Dictionary<long, SnapshotModuleData>();
            }

            if (!snapshotModule.ModuleData.ContainsKey(timeStampTicks))
            {
                snapshotModule.ModuleData.Add(timeStampTicks, new SnapshotModuleData(module.SourceAddress, module.MessageTimeStampDelta, module.CurrentSystemDateTimeTicks, module.LastFormattedMessageTimeStamp, module.IsCommunicating));
            }
        }

        private void RemoveRecordingEventHandlers()
        {
            this.recorder.RecordingStarted -= this.SnapshotRecorder_RecordingStarted;
            this.recorder.RecordingStopped -= this.SnapshotRecorder_RecordingStopped;
            this.recorder.RecordingStopping -= this.SnapshotRecorder_RecordingStopping;
        }

        private void SnapshotRecorder_RecordingStarted(object sender, SnapshotRecordingStartedEventArgs e)
        {
            lock (this.recorder)
            {
                this.RecordingStarted?.Invoke(null, null);
                // A new timer is created for each recording and disposed in the stopped handler.
                // System.Timers raises Elapsed on a thread-pool thread, so Timer_Elapsed can run
                // on a different thread from the module events; both take the Modules lock.
                this.timer = new Timer(TimerInterval);
                this.timer.Elapsed += this.Timer_Elapsed;
                this.timer.Start();
            }
        }

        private void SnapshotRecorder_RecordingStopped(object sender, SnapshotRecordingStoppedEventArgs e)
        {
            this.RecordingStopped?.Invoke(null, null);
            // Stops and disposes the timer, and clears startTickCount so the next recording
            // measures time from its own start.
            this.timer.Stop();
            this.timer.Dispose();
            this.startTickCount = null;
        }

        private void SnapshotRecorder_RecordingStopping(object sender, SnapshotRecordingStoppedEventArgs e)
        {
            lock (this.recorder)
            {
                this.GetTimestamp();
            }
        }

        private const int TimerInterval = 1000;
        private Timer timer;
        /// <summary>
        /// If more than one second passes without a module update, records the current state of
        /// every module under the current time, so quiet periods still produce entries.
        /// ElapsedTimeChanged fires on every tick either way.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (new TimeSpan(DateTime.Now.Ticks - this.lastModuleUpdateTime).TotalMilliseconds > TimerInterval)
            {
                // make sure we get something updated, if nothing is coming in
                this.lastModuleUpdateTime = DateTime.Now.Ticks;
                lock (this.moduleService.Modules)
                {
                    foreach (IEcu module in this.moduleService.Modules)
                    {
                        this.UpdateModules(this.lastModuleUpdateTime, module);
                    }
                }
            }

            ElapsedTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Forwards the recorder's write status, with this service as the sender.
        /// </summary>
        private void OnWriteDataStatusChanged(object sender, StringEventArgs e)
        {
            WriteDataStatusChanged?.Invoke(this, e);
        }
        #endregion Methods
    }
}
