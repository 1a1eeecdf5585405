/*
 * Drives the connection bar: scanning to connect or disconnect, starting and stopping a recording,
 * and starting, pausing, resuming, seeking and leaving playback. The constructor subscribes to
 * events from the connection, module, recording and playback services and the recordings view
 * model, and it registers for NotificationMessage on the default Messenger. Handlers turn service
 * state into two status lines and into computed visibility flags. Those flags have no backing
 * fields, so the UI only learns of a change when UpdateButtonVisibility or a handler raises them
 * by name. The inPlaybackMode field changes only through messenger tokens and gates most of the
 * playback buttons. Connection and timestamp updates are marshalled to the UI thread with
 * DispatcherHelper.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.Services;
using System;
using System.Windows;
using System.Windows.Input;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    public class ConnectionBarViewModel : ViewModelBase
    {
        #region Service members

        private readonly RecordingsViewModel recordingsViewModel;
        private readonly IConnectionService connectionService;
        private readonly IModuleService moduleService;
        private readonly IRecordingService recordingService;
        private readonly IPlaybackService playbackService;

        #endregion

        #region Commands members

        /// <summary>
        /// These starting labels stay in place until UpdateSliderBar replaces them, after a file
        /// has been loaded for playback.
        /// </summary>
        private string minimumFormattedPlaybackTimeStamp = "00:00:00";
        private string maximumFormattedPlaybackTimeStamp = "99:99:99";
        private string statusText = string.Empty;
        private string statusText2 = string.Empty;
        /// <summary>
        /// Disconnecting puts this text back, in HandleDisconnectedState.
        /// </summary>
        private string connectButtonText = Strings.Connect;

        /// <summary>
        /// This command is built in the constructor, and ScanCommand hands back this same instance.
        /// It is the only command whose CanExecute is re-raised, at the end of
        /// HandleConnectionTypeChanged.
        /// </summary>
        private RelayCommand ScanRelayCommand;

        private ICommand connectCommand = null;
        private ICommand scanCommand = null;
        private ICommand startRecordingCommand = null;
        private ICommand stopRecordingCommand = null;
        private ICommand pausePlaybackCommand = null;
        private ICommand resumePlaybackCommand = null;
        private ICommand startPlaybackCommand = null;
        private ICommand exitPlaybackCommand = null;

        /// <summary>
        /// Recording can start only when the module service holds at least one module.
        /// HandleDisconnectedState clears the modules, which makes this false again.
        /// </summary>
        private bool CanExecuteStartRecording()
        {
            return moduleService.Modules.Count > 0;
        }
        /// <summary>
        /// EnablePlaybackButtons sets this field to true, and DisablePlaybackButtons or
        /// LeavePlaybackMode set it to false. Nothing else in this class changes it.
        /// </summary>
        private bool inPlaybackMode;
        private double maximumRecordingMilliseconds;
        private double sliderTick;
        private string currentBusTimeStamp;
        private string recordingElapsedTime;

        public bool Connected => connectionService.ConnectionType == ConnectionType.Connected;
        /// <summary>
        /// Playback counts as disconnected here, so the scan command can run in playback, but
        /// OnScan does nothing for that state.
        /// </summary>
        public bool Disconnected => connectionService.ConnectionType == ConnectionType.Disconnected || connectionService.ConnectionType == ConnectionType.Playback;
        public bool IsStartRecordingButtonVisible => Connected && !recordingService.IsRecording;
        /// <summary>
        /// This flag ignores inPlaybackMode. The slider shows whenever the bus is not connected and
        /// the service is playing or paused.
        /// </summary>
        public bool IsRecordingSliderVisible => (!Connected && (playbackService.IsPlaying || playbackService.IsPaused));
        public bool IsStopRecordingButtonVisible => Connected && recordingService.IsRecording;
        public bool IsResumePlaybackButtonVisible => !Connected && playbackService.IsPaused && inPlaybackMode;
        public bool IsPausePlaybackButtonVisible => !Connected && playbackService.IsPlaying && inPlaybackMode;
        /// <summary>
        /// The conditional binds last, so this reads as (Connected || running and not stopped) ?
        /// false : inPlaybackMode. For example, when connected it is false; in playback mode with
        /// IsRunning true and IsStopped false it is false; with IsStopped true it equals
        /// inPlaybackMode.
        /// </summary>
        public bool IsStartPlaybackButtonVisible => Connected || !(playbackService.IsStopped || !playbackService.IsRunning) ? false : inPlaybackMode;
        public bool IsConnectButtonVisible => !Connected && !inPlaybackMode;
        public bool IsDisconnectButtonVisible => Connected && !inPlaybackMode;
        public bool IsExitPlaybackButtonVisible => !Connected && inPlaybackMode;
        /// <summary>
        /// This parses the same way as the start-button flag. The slider is enabled in playback
        /// mode only while paused or not running. While it plays unpaused, it is disabled and the
        /// timer moves it instead.
        /// </summary>
        public bool IsSliderEnabled => Connected || !(playbackService.IsPaused || !playbackService.IsRunning) ? false : inPlaybackMode;
        public bool IsCurrentTimeStampVisible => Connected && !inPlaybackMode;

        public string MinimumFormattedPlaybackTimeStamp
        {
            get { return minimumFormattedPlaybackTimeStamp; }
            private set { Set(() => MinimumFormattedPlaybackTimeStamp, ref minimumFormattedPlaybackTimeStamp, value); }
        }

        public string MaximumFormattedPlaybackTimeStamp
        {
            get { return maximumFormattedPlaybackTimeStamp; }
            private set { Set(() => MaximumFormattedPlaybackTimeStamp, ref maximumFormattedPlaybackTimeStamp, value); }
        }

        /// <summary>
        /// This is the slider's upper bound in milliseconds, set by UpdateSliderBar from the total
        /// playback time.
        /// </summary>
        public double MaximumRecordingMilliseconds
        {
            get { return maximumRecordingMilliseconds; }
            set { Set(() => MaximumRecordingMilliseconds, ref maximumRecordingMilliseconds, value); }
        }

        /// <summary>
        /// The value is in milliseconds. Every assignment seeks the playback service before
        /// storing; the timer ticks set the field instead.
        /// </summary>
        public double SliderTick
        {
            get { return sliderTick; }
            set
            {
                playbackService.ChangeCurrentTimestamp(value);
                Set(() => SliderTick, ref sliderTick, value);
                // SliderToolTip is computed from SliderTick, so its change has to be raised here
                // by name.
                RaisePropertyChanged(nameof(SliderToolTip));
            }
        }

        public string CurrentBusTimeStamp
        {
            get { return currentBusTimeStamp; }
            private set { Set(() => CurrentBusTimeStamp, ref currentBusTimeStamp, value); }
        }

        public string StatusText
        {
            get { return statusText; }
            private set { Set(() => StatusText, ref statusText, value); }
        }

        public string StatusText2
        {
            get { return statusText2; }
            private set { if (Set(() => StatusText2, ref statusText2, value)) { RaisePropertyChanged(nameof(StatusText2)); } }
        }

        public string ConnectButtonText
        {
            get { return connectButtonText; }
            set { Set(() => ConnectButtonText, ref connectButtonText, value); }
        }

        public string RecordingElapsedTime
        {
            get { return recordingElapsedTime; }
            set { Set(() => RecordingElapsedTime, ref recordingElapsedTime, value); }
        }

        /// <summary>
        /// The slider value in milliseconds is truncated to a long before it is formatted, so
        /// 75000.6 becomes 75000. PlaybackElapsedTime formats whole seconds with the same flag as
        /// the maximum label.
        /// </summary>
        public string SliderToolTip => TimeStampFormatting.FormatTimeStamp((long)SliderTick);
        public string PlaybackElapsedTime => TimeStampFormatting.FormatTimeStamp(playbackService.ElapsedTimeInSeconds, true);

        public ICommand ConnectCommand
        {
            // The command's CanExecute reads IsDeviceSelectionComplete from the settings view
            // model. OnConnect only disables the main window; the connection itself starts from
            // the scan command.
            get { return connectCommand ?? (connectCommand = new RelayCommand(OnConnect, ConnectEnabled)); }
        }

        public ICommand ScanCommand
        {
            get { return scanCommand ?? (scanCommand = ScanRelayCommand); }
        }

        public ICommand ExitPlaybackCommand
        {
            get { return exitPlaybackCommand ?? (exitPlaybackCommand = new RelayCommand(OnExitPlayback)); }
        }

        public ICommand StartRecordingCommand
        {
            get { return startRecordingCommand ?? (startRecordingCommand = new RelayCommand(StartRecording, CanExecuteStartRecording)); }
        }

        public ICommand StopRecordingCommand
        {
            get { return stopRecordingCommand ?? (stopRecordingCommand = new RelayCommand(StopRecording)); }
        }

        public ICommand PausePlaybackCommand
        {
            get { return pausePlaybackCommand ?? (pausePlaybackCommand = new RelayCommand(PausePlayback)); }
        }

        public ICommand ResumePlaybackCommand
        {
            get { return resumePlaybackCommand ?? (resumePlaybackCommand = new RelayCommand(ResumePlayback)); }
        }

        public ICommand StartPlaybackCommand
        {
            get { return startPlaybackCommand ?? (startPlaybackCommand = new RelayCommand(StartPlayback)); }
        }

        #endregion


        /// <summary>
        /// This method handles all of the needed logic for the connection bar controls, including
        /// connecting/disconnecting, recording, and playback controls.
        /// </summary>
        public ConnectionBarViewModel(IConnectionService connectionService, IModuleService moduleService, IRecordingService recordingService, IPlaybackService playbackService)
        {
            this.connectionService = connectionService;
            this.moduleService = moduleService;
            this.recordingService = recordingService;
            this.playbackService = playbackService;

            // monitor the connection with the bus
            this.connectionService.ConnectionTypeChanged += ConnectionService_ConnectionTypeChanged;
            this.connectionService.ConnectionBaudRateChanged += ConnectionService_ConnectionBaudRateChanged;
            this.recordingService.ElapsedTimeChanged += RecordingService_ElapsedTimeChanged;
            this.recordingService.RecordingStarted += RecordingService_RecordingStarted;
            this.recordingService.RecordingStopped += RecordingService_RecordingStopped;
            this.recordingService.WriteDataStatusChanged += RecordingService_WriteDataStatusChanged;
            this.playbackService.LoadStatusChanged += PlaybackService_LoadStatusChanged;
            this.playbackService.PlaybackStateChanged += PlaybackService_PlaybackStateChanged;
            this.playbackService.PlaybackTimerTick += PlaybackService_PlaybackTimerTick;
            this.moduleService.OnTimeStampUpdated += ModuleService_OnTimeStampUpdated;

            // The handler runs for every NotificationMessage sent without a token, including the
            // LeavePlaybackMode message this class sends itself.
            Messenger.Default.Register<NotificationMessage>(this, HandleNotificationMessage);

            // The recordings view model comes from the static locator. Its file selection drives
            // StatusText2, and its selected file is what StartPlayback loads.
            recordingsViewModel = ViewModelLocator.RecordingsViewModel;
            recordingsViewModel.FileSelectionChanged += RecordingsViewModel_FileSelectionChanged;

            // The scan command can execute in any state except Connecting and Disconnecting, and
            // only while a channel is selected in settings.
            ScanRelayCommand = new RelayCommand(OnScan, () => (Connected || Disconnected) && ViewModelLocator.SettingsViewModel.IsChannelSelected, false);
        }

        private void RecordingsViewModel_FileSelectionChanged(object sender, StringEventArgs e)
        {
            StatusText2 = e.DisplayString;
        }

        private void ConnectionService_ConnectionBaudRateChanged(object sender)
        {
            // update the baud rate on the connection bar
            StatusText = Strings.Connected + " (" + Strings.Baud + ": " + connectionService.ConnectionBaudRate + ", " + Strings.Channel + ": " + connectionService.SelectedChannel + ")";
            DispatcherHelper.CheckBeginInvokeOnUI(() => { RaisePropertyChanged(nameof(StatusText)); });
        }

        private void ModuleService_OnTimeStampUpdated(object sender, TimeStampUpdatedEventArgs e)
        {
            // update the current timestamp while the program is receiving messages
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                CurrentBusTimeStamp = e.TimeStampString;
                // The value is set and raised inside the UI-thread delegate, because the event may
                // come while messages are being received.
                RaisePropertyChanged(nameof(CurrentBusTimeStamp));
            });
        }

        private bool ConnectEnabled()
        {
            return ViewModelLocator.SettingsViewModel.IsDeviceSelectionComplete;
        }

        /// <summary>
        /// Determine what connection control buttons and text should be enabled and send this back to the UI
        /// when the connection status with the bus changes.
        /// </summary>
        private void ConnectionService_ConnectionTypeChanged(object sender, ConnectionTypeEventArgs e)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // CheckBeginInvokeOnUI runs the handler at once when already on the UI thread;
                // otherwise it queues it.
                HandleConnectionTypeChanged();
            });
            // This runs on the calling thread straight away, so when the handler was queued the
            // flags can be raised before the new status text has been set.
            UpdateButtonVisibility();
        }

        private void HandleConnectionTypeChanged()
        {
            // Connecting and Disconnecting show the busy message. Connected and Disconnected hide
            // it and re-enable the main window, undoing the disable sent by OnConnect. Playback
            // only changes the two status lines.
            switch (connectionService.ConnectionType)
            {
                case ConnectionType.Connected:
                    StatusText = Strings.Connected + " (" + Strings.Baud + ": " + connectionService.ConnectionBaudRate + ", " + Strings.Channel + ": " + connectionService.SelectedChannel + ")";
                    StatusText2 = Strings.CurrentMessageTime + ":";
                    RaisePropertyChanged(() => Connected);
                    UpdateButtonVisibility();
                    Messenger.Default.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));
                    Messenger.Default.Send(new NotificationMessage<bool>(true, NotificationTokens.EnableMainWindow));
                    break;
                case ConnectionType.Connecting:
                    Messenger.Default.Send(new NotificationMessage<string>(Strings.Connecting + "...", NotificationTokens.ShowBusyMessage));
                    StatusText = Strings.Connecting;
                    StatusText2 = string.Empty;
                    break;
                case ConnectionType.Disconnecting:
                    Messenger.Default.Send(new NotificationMessage<string>(Strings.Disconnecting + "...", NotificationTokens.ShowBusyMessage));
                    StatusText = Strings.Disconnecting;
                    StatusText2 = string.Empty;
                    break;
                case ConnectionType.Disconnected:
                    Messenger.Default.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));
                    RaisePropertyChanged(() => Connected);
                    StatusText = Strings.Disconnected;
                    StatusText2 = string.Empty;
                    HandleDisconnectedState();
                    break;
                case ConnectionType.Playback:
                    StatusText = Strings.PlaybackMode;
                    StatusText2 = Strings.NoFileSelected;
                    break;

            }
            // The scan command's CanExecute depends on ConnectionType, so it is re-checked after
            // every state change.
            ScanRelayCommand.RaiseCanExecuteChanged();
        }

        private void HandleDisconnectedState()
        {
            // SetConnectionStatus can overwrite the two status lines that the Disconnected case
            // has just written, depending on the reason for the disconnect.
            SetConnectionStatus();
            UpdateButtonVisibility();
            ConnectButtonText = Strings.Connect;

            // Clearing the modules makes CanExecuteStartRecording false until modules appear
            // again.
            moduleService.ClearModules();
            Messenger.Default.Send(new NotificationMessage<bool>(true, NotificationTokens.EnableMainWindow));
        }

        /// <summary>
        /// This method is responsible for updating the text on the UI when the connection status has changed.
        /// </summary>
        private void SetConnectionStatus()
        {
            // There is no default case, so any other status keeps the texts set by the
            // Disconnected case. The two VCI error statuses also send a DialogMessage for an error
            // message box.
            switch (connectionService.ConnectionStatus)
            {
                case ConnectionStatus.VciConnectionError:
                    StatusText = Strings.Disconnected + ":";
                    StatusText2 = Strings.CouldNotConnect;
                    Messenger.Default.Send(new DialogMessage(Strings.DatalinkNotConnected, null) { Caption = Strings.DatalinkConnectionError, Icon = MessageBoxImage.Error });
                    break;
                case ConnectionStatus.VciDisconnected:
                    StatusText = Strings.Disconnected + ":";
                    StatusText2 = Strings.DatalinkDisconnected;
                    Messenger.Default.Send(new DialogMessage(Strings.DatalinkDisconnected, null) { Caption = Strings.DatalinkDisconnectedTitle, Icon = MessageBoxImage.Error });
                    break;
                case ConnectionStatus.None:
                    StatusText = Strings.Disconnected;
                    StatusText2 = string.Empty;
                    break;
                case ConnectionStatus.Playback:
                    StatusText = Strings.PlaybackMode;
                    StatusText2 = Strings.NoFileSelected;
                    break;
            }
        }

        /// <summary>
        /// This method handles notification messages for the record and playback button. It also handles messages to disable the buttons.
        /// </summary>
        private void HandleNotificationMessage(NotificationMessage message)
        {
            // An unrecognized token leaves inPlaybackMode unchanged, but the visibility flags are
            // still refreshed below. Both the disable token and the leave token also exit the
            // playback service.
            switch (message.Notification)
            {
                case NotificationTokens.EnablePlaybackButtons:
                    inPlaybackMode = true;
                    break;
                case NotificationTokens.DisablePlaybackButtons:
                case NotificationTokens.LeavePlaybackMode:
                    inPlaybackMode = false;
                    playbackService.Exit();
                    break;
            }

            UpdateButtonVisibility();
        }

        private void OnScan()
        {
            // if the datalink is disconnected then set the device, vendor and channel setting values for connecting
            // so that the new settings can be used to attempt to connect to the datalink
            if (connectionService.ConnectionType == ConnectionType.Disconnected)
            {
                connectionService.SelectedDevice = ViewModelLocator.SettingsViewModel.SelectedDevice;
                connectionService.SelectedVendor = ViewModelLocator.SettingsViewModel.SelectedVendor;
                connectionService.SelectedChannel = (uint)ViewModelLocator.SettingsViewModel.SelectedChannel;

                connectionService.BeginConnect();
            }
            else if (connectionService.ConnectionType == ConnectionType.Connected)
            {
                connectionService.BeginDisconnect();
            }
        }

        private void OnConnect()
        {
            Messenger.Default.Send(new NotificationMessage<bool>(false, NotificationTokens.EnableMainWindow));
        }

        private void StartRecording()
        {
            recordingService.StartRecording();
        }

        private void StopRecording()
        {
            recordingService.StopRecording();
        }

        private void PausePlayback()
        {
            playbackService.Pause();
        }

        private void ResumePlayback()
        {
            playbackService.Resume();
        }

        private void OnExitPlayback()
        {
            playbackService.Exit();
            // This message also reaches this instance's own handler, which sets inPlaybackMode to
            // false and calls Exit on the service a second time.
            Messenger.Default.Send(new NotificationMessage(NotificationTokens.LeavePlaybackMode));
            StatusText2 = string.Empty;
            UpdateButtonVisibility();
        }

        private async void StartPlayback()
        {
            // ResumeTimestamp chooses the path. A value of 0 loads the selected file from the
            // start, a value equal to EndTimestamp restarts playback, and any other value resumes.
            if (playbackService.ResumeTimestamp == 0)
            {
                // The busy message is shown before the file check, so both branches below send
                // HideBusyMessage.
                Messenger.Default.Send(new NotificationMessage<string>(Strings.LoadingData + "...", NotificationTokens.ShowBusyMessage));
                if (recordingsViewModel.SelectedFile != null && !string.IsNullOrEmpty(recordingsViewModel.SelectedFile.FileInformation.Name))
                {
                    // Once the load has been awaited, the bar announces EnterPlaybackMode, hides
                    // the busy message and sizes the slider from the loaded total time.
                    await playbackService.Start(recordingsViewModel.SelectedFile.FileInformation.FullName);
                    Messenger.Default.Send(new NotificationMessage(NotificationTokens.EnterPlaybackMode));
                    Messenger.Default.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));

                    UpdateSliderBar();
                }
                else
                {
                    StatusText2 = Strings.NoFileSelected;
                    Messenger.Default.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));
                }
            }
            else if (playbackService.ResumeTimestamp == playbackService.EndTimestamp)
            {
                playbackService.Restart();
            }
            else
            {
                playbackService.Resume();
            }
        }

        private void RecordingService_WriteDataStatusChanged(object sender, StringEventArgs e)
        {
            // A non-empty string shows the busy overlay with that text, and a null or empty string
            // hides it.
            if (!string.IsNullOrEmpty(e.DisplayString))
            {
                Messenger.Default.Send(new NotificationMessage<string>(e.DisplayString, NotificationTokens.ShowBusyMessage));
            }
            else
            {
                Messenger.Default.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));
            }
        }

        private void PlaybackService_LoadStatusChanged(object sender, StringEventArgs e)
        {
            // The load status always shows the busy overlay; StartPlayback hides it after Start
            // completes.
            Messenger.Default.Send(new NotificationMessage<string>(e.DisplayString, NotificationTokens.ShowBusyMessage));
        }

        private void UpdateSliderBar()
        {
            MinimumFormattedPlaybackTimeStamp = "00:00:00";
            MaximumFormattedPlaybackTimeStamp = TimeStampFormatting.FormatTimeStamp(playbackService.TotalPlaybackTimeInSeconds, true);
            // Seconds are converted to the slider's milliseconds, so a total of 90 seconds gives a
            // maximum of 90000.
            MaximumRecordingMilliseconds = TimeSpan.FromSeconds(playbackService.TotalPlaybackTimeInSeconds).TotalMilliseconds;
        }

        private void RecordingService_ElapsedTimeChanged(object sender, EventArgs e)
        {
            RecordingElapsedTime = TimeStampFormatting.FormatTimeStamp(recordingService.ElapsedTime);
        }

        private void UpdateSliderBarTickLocation(long elapsedTime)
        {
            // The service reports whole seconds while the slider is in milliseconds. For example,
            // 75 seconds becomes 75000. The field is set, so the tick does not seek the service.
            sliderTick = elapsedTime * 1000;
            // The field was written without Set, so both changes are raised here by hand.
            RaisePropertyChanged(nameof(SliderTick));
            RaisePropertyChanged(nameof(SliderToolTip));
        }

        private void RecordingService_RecordingStarted(object sender, EventArgs e)
        {
            // Only the two recording button flags are raised here, not the full set in
            // UpdateButtonVisibility.
            RecordingElapsedTime = "00:00:00";
            RaisePropertyChanged(nameof(IsStartRecordingButtonVisible));
            RaisePropertyChanged(nameof(IsStopRecordingButtonVisible));
        }

        private void RecordingService_RecordingStopped(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsStartRecordingButtonVisible));
            RaisePropertyChanged(nameof(IsStopRecordingButtonVisible));
        }

        private void PlaybackService_PlaybackStateChanged(object sender, EventArgs e)
        {
            UpdateButtonVisibility();
        }

        private void UpdateButtonVisibility()
        {
            // The pause flag is raised here only when paused or stopped. While playing, the timer
            // tick raises it instead.
            if (playbackService.IsPaused || playbackService.IsStopped)
            {
                RaisePropertyChanged(nameof(IsPausePlaybackButtonVisible));
            }

            RaisePropertyChanged(nameof(IsResumePlaybackButtonVisible));
            RaisePropertyChanged(nameof(IsStartPlaybackButtonVisible));
            RaisePropertyChanged(nameof(IsConnectButtonVisible));
            RaisePropertyChanged(nameof(IsDisconnectButtonVisible));
            RaisePropertyChanged(nameof(IsExitPlaybackButtonVisible));
            RaisePropertyChanged(nameof(IsStartRecordingButtonVisible));
            RaisePropertyChanged(nameof(IsStopRecordingButtonVisible));
            RaisePropertyChanged(nameof(IsRecordingSliderVisible));
            RaisePropertyChanged(nameof(IsSliderEnabled));
            RaisePropertyChanged(nameof(IsCurrentTimeStampVisible));
        }

        private void PlaybackService_PlaybackTimerTick(object sender, EventArgs e)
        {
            // Each tick refreshes the elapsed label and the pause button, then moves the slider
            // without seeking the service.
            RaisePropertyChanged(nameof(PlaybackElapsedTime));
            RaisePropertyChanged(nameof(IsPausePlaybackButtonVisible));

            UpdateSliderBarTickLocation(playbackService.ElapsedTimeInSeconds);
        }
    }
}
