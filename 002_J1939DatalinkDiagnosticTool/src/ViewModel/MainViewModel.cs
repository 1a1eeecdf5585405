/*
 * Drives the main window: it owns the list of navigation tabs, switches the current page through
 * the navigation service, and shows or hides tabs depending on whether a live connection is up or
 * a recording is being played back. Connection-state events are marshalled to the UI thread and
 * choose the page to show: Settings on disconnect and the module summary on connect. Closing while
 * connected happens in two steps. The close is first vetoed and a disconnect started, and the
 * application shuts down once the link reports Disconnected and no recording save is pending,
 * which a reset event driven by messenger notifications tracks. Messenger notifications also
 * switch between playback and normal mode, and the recording service's status text is forwarded as
 * busy-message notifications.
 */
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.Services;
using J1939DatalinkDiagnosticTool.ViewModel.Graphs;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Messaging;
using System.ComponentModel;
using System.Media;
using System.Reflection;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private readonly IConnectionService connectionService;
        private readonly INavigationService navigationService;
        private readonly IRecordingService recordingService;

        private readonly IPlaybackService playbackService;
        private RelayCommand<CancelEventArgs> closeWindowCommand;
        private RelayCommand<RoutedEventArgs> loadedWindowCommand;

        private bool isNavigationEnabled = true;

        public IMessagingService messagingService { get; }

        /// <summary>
        /// Set only when the window is closed while connected, and never cleared here; it tells the
        /// Disconnected handler and the save-complete handler to shut the application down.
        /// </summary>
        private bool closeOnDisconnect = false;
        private string busyMessage;
        private bool showAdorner;
        /// <summary>
        /// Signalled while no recording save is pending. It starts signalled, is reset by the
        /// SavingRecordingData notification and is set again by SavingRecordingDataComplete. It is
        /// only polled with a zero timeout, so nothing blocks on it.
        /// </summary>
        private ManualResetEventSlim recordingCompletedEvent = new ManualResetEventSlim(true);
        private object adornerContent;

        /// <summary>
        /// Subscribes to connection-state and recording-status events, so state changes reach this
        /// view model from the moment it is built.
        /// </summary>
        public MainViewModel(IConnectionService connectionService,
            INavigationService navigationService,
            IMessagingService messagingService,
            IRecordingService recordingService,
            IPlaybackService playbackService)
        {
            this.connectionService = connectionService;
            this.navigationService = navigationService;
            this.messagingService = messagingService;
            this.recordingService = recordingService;

            this.playbackService = playbackService;

            this.connectionService.ConnectionTypeChanged += ConnectionService_ConnectionTypeChanged;
            this.recordingService.WriteDataStatusChanged += RecordingService_WriteDataStatusChanged;

            // Registers on the default messenger for the non-generic NotificationMessage only;
            // playback-mode and save-progress tokens arrive through HandleNotificationMessage.
            Messenger.Default.Register<NotificationMessage>(this, HandleNotificationMessage);
        }

        public object AdornerContent
        {
            get
            {
                return adornerContent;
            }
            set
            {
                Set(ref adornerContent, value);
            }
        }

        public string BusyMessage
        {
            get
            {
                return busyMessage;
            }
            set
            {
                // Raises PropertyChanged on every assignment, even when the text is unchanged,
                // unlike the Set-based properties around it.
                busyMessage = value;
                RaisePropertyChanged(() => BusyMessage);
            }
        }

        public bool ShowAdorner
        {
            get
            {
                return showAdorner;
            }
            set
            {
                Set(ref showAdorner, value);
            }
        }

        public string Title
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{Strings.UI_MAIN_TITLE} (v{version.Major}.{version.Minor}.{version.Build}.{version.Revision})";
            }
        }
        /// <summary>
        /// Created on first read and cached, so every read returns the same command instance.
        /// </summary>
        public RelayCommand<RoutedEventArgs> LoadedWindowCommand
        {
            get
            {
                return this.loadedWindowCommand ??
                       (this.loadedWindowCommand = new RelayCommand<RoutedEventArgs>(e => OnLoadWindow(e)));
            }
        }

        /// <summary>
        /// The CancelEventArgs passed through lets OnCloseWindow veto the close.
        /// </summary>
        public RelayCommand<CancelEventArgs> CloseWindowCommand
        {
            get
            {
                return this.closeWindowCommand ??
                       (this.closeWindowCommand = new RelayCommand<CancelEventArgs>(e => OnCloseWindow(e)));
            }
        }

        /// <summary>
        /// Flattens the tabs into one list, each parent followed by its sub-commands; the list is
        /// rebuilt on each read, but the items are the shared CommandViewModel instances, so flags
        /// set on them stick.
        /// </summary>
        private List<CommandViewModel> AllCommands => Commands?.SelectMany(o => new[] { o }.Concat(o.SubCommands)).ToList();

        /// <summary>
        /// Written only in HandleConnectionTypeChanged and true only in the Connected state, so it
        /// is false while connecting or disconnecting; tab visibility and most command predicates
        /// read it.
        /// </summary>
        public bool Connected { get; private set; }

        private ViewModelBase currentPageViewModel;
        public ViewModelBase CurrentPageViewModel
        {
            get
            {
                return currentPageViewModel;
            }
            set
            {
                // Set returns true only when the page actually changes, so navigating to the page
                // already shown does not re-evaluate tab visibility or selection.
                if (Set(ref currentPageViewModel, value))
                {
                    SetTabVisibilityAndSelection();
                }
            }
        }

        public bool IsNavigationEnabled
        {
            get
            {
                return isNavigationEnabled;
            }
            set
            {
                Set(ref isNavigationEnabled, value);
            }
        }

        private ObservableCollection<CommandViewModel> commands;
        /// <summary>
        /// Built lazily and rebuilt whenever the collection is null or empty. Live tabs start
        /// visible and playback tabs take their visibility from the playback mode at build time;
        /// SetTabVisibilityAndSelection corrects both on later page changes. Three labels appear
        /// twice, once for the live page and once for its playback page, and are told apart only by
        /// their view-model type.
        /// </summary>
        public ObservableCollection<CommandViewModel> Commands
        {
            get
            {
                if (commands == null || commands.Count == 0)
                {
                    commands = new ObservableCollection<CommandViewModel>();

                    commands.Add(new CommandViewModel(typeof(SettingsViewModel), ShowSettingsCommand, Strings.Settings)
                    {
                        IsVisible = true
                    });

                    commands.Add(new CommandViewModel(typeof(ModuleSummaryViewModel), ShowModuleSummaryCommand, Strings.ModuleSummary)
                    {
                        IsVisible = true
                    });

                    commands.Add(new CommandViewModel(typeof(CanBusStatisticsViewModel), ShowCanBusStatisticsCommand, Strings.CanBusStatistics)
                    {
                        IsVisible = true
                    });

                    commands.Add(new CommandViewModel(typeof(ModuleStatisticsViewModel), ShowModuleStatisticsCommand, Strings.ModuleStatistics)
                    {
                        IsVisible = true
                    });

                    commands.Add(new CommandViewModel(typeof(ModuleGraphsViewModel), ShowModuleGraphScreenCommand, Strings.ModuleGraphs)
                    {
                        IsVisible = true
                    });

                    commands.Add(new CommandViewModel(typeof(RecordingsViewModel), ShowRecordingsCommand, Strings.Recordings)
                    {
                        IsVisible = true
                    });

                    commands.Add(new CommandViewModel(typeof(PlaybackCanBusStaticGraphViewModel), ShowPlaybackCanBusStatisticsGraphCommand, Strings.LogNavigatorVolts)
                    {
                        IsVisible = playbackService.InPlaybackMode
                    });

                    commands.Add(new CommandViewModel(typeof(PlaybackModuleGraphViewModel), ShowPlaybackModuleGraphCommand, Strings.LogNavigatorComponent)
                    {
                        IsVisible = playbackService.InPlaybackMode
                    });

                    commands.Add(new CommandViewModel(typeof(PlaybackModuleSummaryViewModel), ShowPlaybackModuleSummaryCommand, Strings.ModuleSummary)
                    {
                        IsVisible = playbackService.InPlaybackMode
                    });

                    commands.Add(new CommandViewModel(typeof(PlaybackCanBusStatisticsViewModel), ShowPlaybackCanBusStatisticsCommand, Strings.CanBusStatistics)
                    {
                        IsVisible = playbackService.InPlaybackMode
                    });

                    commands.Add(new CommandViewModel(typeof(PlaybackModuleStatisticsViewModel), ShowPlaybackModuleStatisticsCommand, Strings.ModuleStatistics)
                    {
                        IsVisible = playbackService.InPlaybackMode
                    });
                }
                return commands;
            }
        }

        /// <summary>
        /// Recomputes visibility from Connected and the playback mode, then marks the selection.
        /// Live tabs show when connected or when not in playback. Settings and Recordings show only
        /// when neither is true. Playback tabs show only in playback while not connected. For
        /// example, disconnected in playback mode leaves just the five playback tabs visible, while
        /// connected hides Settings, Recordings and all playback tabs.
        /// </summary>
        private void SetTabVisibilityAndSelection()
        {
            CommandViewModel command = Commands.FirstOrDefault(o => o.CommandType == typeof(ModuleSummaryViewModel));
            if (command != null)
            {
                command.IsVisible = Connected || !playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(SettingsViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && !playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(CanBusStatisticsViewModel));
            if (command != null)
            {
                command.IsVisible = Connected || !playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(ModuleStatisticsViewModel));
            if (command != null)
            {
                command.IsVisible = Connected || !playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(ModuleGraphsViewModel));
            if (command != null)
            {
                command.IsVisible = Connected || !playbackService.InPlaybackMode;
                // The graph tab's sub-commands are expanded only while a live connection is up.
                command.ShowSubCommands = Connected;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(RecordingsViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && !playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(PlaybackModuleSummaryViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(PlaybackModuleStatisticsViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(PlaybackCanBusStaticGraphViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(PlaybackCanBusStatisticsViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && playbackService.InPlaybackMode;
            }

            command = Commands.FirstOrDefault(o => o.CommandType == typeof(PlaybackModuleGraphViewModel));
            if (command != null)
            {
                command.IsVisible = !Connected && playbackService.InPlaybackMode;
            }

            // Matches across parents and sub-commands by the current page's type; the
            // null-conditional yields a null type when no page is set.
            var currentCommands = AllCommands.Where(o => o.CommandType == CurrentPageViewModel?.GetType());
            if (currentCommands != null && currentCommands.Count() > 0)
            {
                foreach (CommandViewModel item in currentCommands)
                {
                    item.IsCurrentSelection = true;
                }
            }
            else
            {
                // When the current page has no matching tab, every selection flag is cleared.
                AllCommands.ForEach(o => o.IsCurrentSelection = false);
            }

            RaisePropertyChanged("Commands");
        }

        /// <summary>
        /// Every Show* command funnels through here; assigning the result to CurrentPageViewModel
        /// triggers the tab refresh in its setter.
        /// </summary>
        private void OnPageNavigation<T>() where T : ViewModelBase
        {
            // Navigate to a new view model
            CurrentPageViewModel = this.navigationService.NavigateTo<T>();
        }

        private void OnCloseWindow(CancelEventArgs e)
        {
            switch (connectionService.ConnectionType)
            {
                // Closing while connected is deferred: the close is vetoed, the flag remembers the
                // request, and shutdown happens later in HandleConnectionTypeChanged or
                // HandleNotificationMessage once disconnected with no save pending.
                case ConnectionType.Connected:
                    closeOnDisconnect = true;
                    e.Cancel = true;
                    connectionService.BeginDisconnect();
                    break;
                case ConnectionType.Disconnected:
                    ViewModelLocator.Cleanup(); // aka shutdown
                    break;
                // Playback is exited first, then the same locator cleanup as the Disconnected case
                // runs, and the close proceeds.
                case ConnectionType.Playback:
                    playbackService?.Exit();
                    ViewModelLocator.Cleanup();
                    break;
                default:
                    // busy connecting or disconnecting
                    e.Cancel = true;
                    SystemSounds.Beep.Play();
                    break;
            }
        }

        /// <summary>
        /// On load, sends the user to Settings while device selection is incomplete; otherwise the
        /// initial page is left as it is.
        /// </summary>
        private void OnLoadWindow(RoutedEventArgs e)
        {
            if (!ViewModelLocator.SettingsViewModel.IsDeviceSelectionComplete)
            {
                SelectAndExecuteCommand(typeof(SettingsViewModel));
            }
        }

        /// <summary>
        /// CheckBeginInvokeOnUI runs the handler inline when already on the UI thread and queues it
        /// otherwise, so the handler may run after this method returns.
        /// </summary>
        private void ConnectionService_ConnectionTypeChanged(object sender, ConnectionTypeEventArgs e)
        {
            // must marshal to UI thread
            DispatcherHelper.CheckBeginInvokeOnUI(() => { HandleConnectionTypeChanged(); });
        }

        private void HandleConnectionTypeChanged()
        {
            // Updated before any navigation, so command predicates and the tab refresh reached
            // through the page change see the new state.
            Connected = connectionService.ConnectionType == ConnectionType.Connected;

            switch (connectionService.ConnectionType)
            {
                // The transitional states change nothing but the Connected flag, which is false in
                // both.
                case ConnectionType.Connecting:
                    break;
                case ConnectionType.Connected:
                    SelectAndExecuteCommand(typeof(ModuleSummaryViewModel));
                    break;
                case ConnectionType.Disconnecting:
                    break;
                case ConnectionType.Disconnected:
                    // Any recording is stopped when the link drops, and the UI returns to
                    // Settings.
                    recordingService.StopRecording();
                    SelectAndExecuteCommand(typeof(SettingsViewModel));
                    // Wait(0) only polls the event; if a save is still running, the shutdown is
                    // left to the SavingRecordingDataComplete notification.
                    if (closeOnDisconnect && recordingCompletedEvent.Wait(0))
                    {
                        Application.Current.Shutdown();
                    }
                    break;
            }
        }

        /// <summary>
        /// A null or empty status hides the busy indicator, and any other text is shown as the busy
        /// message; both go out as messenger notifications rather than setting BusyMessage
        /// directly.
        /// </summary>
        private void RecordingService_WriteDataStatusChanged(object sender, StringEventArgs e)
        {
            if (string.IsNullOrEmpty(e.DisplayString))
            {
                MessengerInstance.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));
            }
            else
            {
                MessengerInstance.Send(new NotificationMessage<string>(e.DisplayString, NotificationTokens.ShowBusyMessage));
            }
        }

        private void HandleNotificationMessage(NotificationMessage message)
        {
            switch (message.Notification)
            {
                case NotificationTokens.EnterPlaybackMode:
                    EnterPlaybackMode();
                    break;
                // Leaving playback returns to Settings, stops any recording and runs the locator
                // cleanup through EnterNormalMode.
                case NotificationTokens.LeavePlaybackMode:
                    LeavePlaybackMode();
                    EnterNormalMode();
                    break;
                case NotificationTokens.SavingRecordingData:
                    // Marks a save as in progress, so a disconnect that finishes during the save
                    // does not shut the application down yet.
                    recordingCompletedEvent.Reset();
                    break;
                // This is the second half of the close-while-connected path. The flag is only set
                // after the disconnect has begun, so a save that completes during normal use does
                // not close the application. A save that completes before the disconnect has
                // finished leaves the shutdown to the Disconnected state.
                case NotificationTokens.SavingRecordingDataComplete:
                    recordingCompletedEvent.Set();
                    if (closeOnDisconnect && connectionService.ConnectionType == ConnectionType.Disconnected)
                    {
                        Application.Current.Shutdown();
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs in a fixed order: the Settings page first, then stopping the recording, then
        /// ViewModelLocator.Cleanup.
        /// </summary>
        private void EnterNormalMode()
        {
            SelectAndExecuteCommand(typeof(SettingsViewModel));

            recordingService.StopRecording();
            ViewModelLocator.Cleanup();
        }

        /// <summary>
        /// Walks only the top-level tabs: each one whose type matches is marked selected and its
        /// command executed, and every other tab is deselected; sub-commands are not touched.
        /// </summary>
        private void SelectAndExecuteCommand(Type command)
        {
            if (Commands == null)
            {
                return;
            }

            foreach (var item in Commands)
            {
                if (item.CommandType == command)
                {
                    item.IsCurrentSelection = true;
                    // Execute gets a null parameter; the page change itself happens in
                    // OnPageNavigation, which also refreshes tab visibility.
                    item.Command?.Execute(null);
                }
                else
                {
                    item.IsCurrentSelection = false;
                }
            }
        }

        /// <summary>
        /// Ignored unless the link is Disconnected or already in Playback, so playback cannot start
        /// over a live or transitional connection; otherwise it opens the volts graph page and
        /// marks its tab selected.
        /// </summary>
        private void EnterPlaybackMode()
        {
            if (connectionService.ConnectionType != ConnectionType.Disconnected && connectionService.ConnectionType != ConnectionType.Playback)
            {
                return;
            }

            ShowPlaybackCanBusStatisticsGraphCommand.Execute(null);

            // First throws if no such tab exists; the Commands getter always adds one.
            CommandViewModel command = Commands.First(c => c.CommandType == typeof(PlaybackCanBusStaticGraphViewModel));
            command.IsCurrentSelection = true;
        }

        private void LeavePlaybackMode()
        {
        }

        /// <summary>
        /// Live-data pages can execute only while Connected; Settings and Recordings below use the
        /// opposite predicate.
        /// </summary>
        public ICommand ShowCanBusStatisticsCommand
        {
            get
            {
                return showCanBusStatisticsCommand ?? (showCanBusStatisticsCommand = new RelayCommand(() => OnPageNavigation<CanBusStatisticsViewModel>(), () => Connected));
            }
        }

        public ICommand ShowModuleSummaryCommand
        {
            get
            {
                return showModuleSummaryCommand ?? (showModuleSummaryCommand = new RelayCommand(() => OnPageNavigation<ModuleSummaryViewModel>(), () => Connected));
            }
        }

        public ICommand ShowSettingsCommand
        {
            get
            {
                return showSettingsCommand ?? (showSettingsCommand = new RelayCommand(() => OnPageNavigation<SettingsViewModel>(), () => !Connected));
            }
        }

        public ICommand ShowModuleStatisticsCommand
        {
            get
            {
                return showModuleStatisticsCommand ?? (showModuleStatisticsCommand = new RelayCommand(() => OnPageNavigation<ModuleStatisticsViewModel>(), () => Connected));
            }
        }

        public ICommand ShowModuleGraphScreenCommand
        {
            get
            {
                return showModuleGraphScreenCommand ?? (showModuleGraphScreenCommand = new RelayCommand(() => OnPageNavigation<ModuleGraphsViewModel>(), () => Connected));
            }
        }

        public ICommand ShowRecordingsCommand
        {
            get
            {
                return showRecordingsScreenCommand ?? (showRecordingsScreenCommand = new RelayCommand(() => OnPageNavigation<RecordingsViewModel>(), () => !Connected));
            }
        }

        public ICommand ShowPlaybackModuleSummaryCommand
        {
            get
            {
                return showPlaybackModuleSummaryCommand ?? (showPlaybackModuleSummaryCommand = new RelayCommand(() => OnPageNavigation<PlaybackModuleSummaryViewModel>(), false));
            }
        }

        public ICommand ShowPlaybackCanBusStatisticsCommand
        {
            get
            {
                return showPlaybackCanBusStatisticsCommand ?? (showPlaybackCanBusStatisticsCommand = new RelayCommand(() => OnPageNavigation<PlaybackCanBusStatisticsViewModel>(), false));
            }
        }

        public ICommand ShowPlaybackModuleStatisticsCommand
        {
            get
            {
                return showPlaybackModuleStatisticsCommand ?? (showPlaybackModuleStatisticsCommand = new RelayCommand(() => OnPageNavigation<PlaybackModuleStatisticsViewModel>(), false));
            }
        }

        /// <summary>
        /// The playback graph pages can execute only while the playback service reports playback
        /// mode.
        /// </summary>
        public ICommand ShowPlaybackModuleGraphCommand
        {
            get
            {
                return showPlaybackModuleGraphCommand ?? (showPlaybackModuleGraphCommand = new RelayCommand(() => OnPageNavigation<PlaybackModuleGraphViewModel>(), () => playbackService.InPlaybackMode));
            }
        }

        public ICommand ShowPlaybackCanBusStatisticsGraphCommand
        {
            get
            {
                return showPlaybackGraphCommand ?? (showPlaybackGraphCommand = new RelayCommand(() => OnPageNavigation<PlaybackCanBusStaticGraphViewModel>(), () => playbackService.InPlaybackMode));
            }
        }

        /// <summary>
        /// Backing fields for the Show* command properties; each is assigned once, on the first
        /// read of its property.
        /// </summary>
        private ICommand showModuleSummaryCommand;
        private ICommand showSettingsCommand;
        private ICommand showCanBusStatisticsCommand;
        private ICommand showModuleStatisticsCommand;
        private ICommand showModuleGraphScreenCommand;
        private ICommand showRecordingsScreenCommand;

        private ICommand showPlaybackModuleSummaryCommand;
        private ICommand showPlaybackCanBusStatisticsCommand;
        private ICommand showPlaybackModuleStatisticsCommand;
        private ICommand showPlaybackModuleGraphCommand;
        private ICommand showPlaybackGraphCommand;
    }
}
