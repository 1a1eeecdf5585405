/*
 * Drives the diagnostic tool's services end to end against an adapter described by a text file,
 * which RP1210_ADAPTER points at: most tests write the file, then connect, read, parse, record or
 * play back through services taken from the locator. The locator and the folders under Root are
 * set up once for the class. Each test's own state, the adapter file and its connected clients, is
 * undone in Dispose, and tests that need an empty module list call FreshModules first. Connection
 * events raised on worker threads are awaited through a lock and Monitor pulses. Private worker
 * loops run on the test thread through reflection.
 */
using CommonServiceLocator;
using Dorvodor.Rp1210Api;
using Dorvodor.Rp1210Api.Ioctl;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.Services;
using J1939DatalinkDiagnosticTool.ViewModel;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Diagnostic.Tests
{
    /// <summary>
    /// The services of the diagnostic tool as ViewModelLocator registers them, on the RP1210 driver
    /// stand-in (stubs/rp1210) and an adapter file that each test writes. Mono's Dispatcher cannot
    /// take work from another thread, so what the program runs on its worker threads and hands to
    /// the UI through DispatcherHelper (message reading, the statistics loop) runs here on the test
    /// thread, which is the UI thread.
    /// </summary>
    public class DiagnosticTests : IDisposable
    {
        // Address claim of source address 0: arbitrary address capable, industry group 1, vehicle
        // system 0, function 0 (engine), manufacturer 10, serial number 12345; the NAME is sent
        // low byte first.
        private const string EngineClaim = "MESSAGE=1000 0xEE00 6 0 255 3930400100000090";
        /// <summary>
        /// Each MESSAGE line reads as timestamp in ms, PGN, priority, source, destination and data
        /// bytes. Source 0 sends at 1000 (the claim), 1100 and 1300. Source 3 sends once, at 1150,
        /// and never claims an address.
        /// </summary>
        private const string Messages = EngineClaim + "\nMESSAGE=1100 0xF004 3 0 255 FFFFFF6810FFFFFF\n" +
            "MESSAGE=1150 0xF005 6 3 255 7D7D7D7D7D7D7D7D\nMESSAGE=1300 0xF004 3 0 255 FFFFFF6810FFFFFF\n";
        /// <summary>
        /// The statistics test rewrites id 80 from 12 to 20 and sees TOTAL_BUSLOAD follow. The
        /// other values surface as 5 CAN errors, 3 transmit errors and the ErrorActive chip state.
        /// </summary>
        private const string Statistics = "BUSSTAT=7 5\nBUSSTAT=1 3\nBUSSTAT=2 2\nBUSSTAT=80 12\n";

        /// <summary>
        /// One fixed folder under the temp path, wiped and recreated by the static constructor, so
        /// a run starts with no leftover settings or recordings.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "Diagnostic.Tests");
        private readonly string adapter = Path.Combine(Root, "adapter.txt");
        private readonly IRp1210Service rp1210 = ServiceLocator.Current.GetInstance<IRp1210Service>();
        /// <summary>
        /// Every client this test opened and has not disconnected itself; Dispose closes them so a
        /// failing test does not leave the adapter connected for the next.
        /// </summary>
        private readonly List<short> clients = new List<short>();

        /// <summary>
        /// Runs once, before the first test. The XDG variables are set before
        /// ViewModelLocator.Initialize so that whatever the locator builds finds its application
        /// and local data folders under Root, where Mono takes them from these variables.
        /// </summary>
        static DiagnosticTests()
        {
            // The settings and the default recordings folder go under the tests' own folder.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }

            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            ViewModelLocator.Initialize();
        }

        public DiagnosticTests()
        {
            Environment.SetEnvironmentVariable("RP1210_ADAPTER", this.adapter);
            // DispatcherHelper.Initialize keeps an earlier dispatcher while that dispatcher's
            // thread lives, so Reset comes first to bind the UI dispatcher to the thread running
            // this test.
            DispatcherHelper.Reset();
            DispatcherHelper.Initialize();
        }

        public void Dispose()
        {
            foreach (short client in this.clients)
            {
                this.rp1210.Disconnect(client);
            }

            // File.Delete does nothing when the file is absent, as after the adapter-lost test has
            // deleted it.
            File.Delete(this.adapter);
        }

        /// <summary>
        /// Single throws unless exactly one installed vendor has this base name.
        /// </summary>
        private static IVendorInfo Vendor => ServiceLocator.Current.GetInstance<IRp1210Service>().ReadAllVendorInfo().Single(v => v.BaseName == "CULN3R32");

        private void WriteAdapter(string text)
        {
            File.WriteAllText(this.adapter, text);
        }

        private short Connect()
        {
            var vendor = Vendor;
            // Opens device 0 of the vendor on channel 1. Ids 0 to 127 are clients and higher
            // values are RP1210 error codes, so the range check fails on a refused connect.
            short client = this.rp1210.Connect(vendor, vendor.Devices[0], 1);
            Assert.InRange(client, 0, 127);
            this.clients.Add(client);
            return client;
        }

        /// <summary>
        /// What MessagingService's read thread does: reads the adapter's messages through
        /// Rp1210Service and hands each to J1939ParsingService.
        /// </summary>
        private static void ReadAndParse(IRp1210Service rp1210, short client)
        {
            var parsing = ServiceLocator.Current.GetInstance<IJ1939ParsingService>();
            List<byte> message;
            // The loop ends only on null, so this returns once ReadMessages stops giving messages.
            while ((message = rp1210.ReadMessages(client)) != null)
            {
                parsing.ParseMessage(message);
            }
        }

        /// <summary>
        /// What BusStatisticsService.StartStatisticsThread starts, run on this thread; onPass runs
        /// after each pass of the loop with its number, and the loop ends once the client is
        /// disconnected.
        /// </summary>
        private void RunStatisticsLoop(short client, Action<int> onPass)
        {
            var service = (BusStatisticsService)ServiceLocator.Current.GetInstance<IBusStatisticsService>();
            int passes = 0;
            CanBusStatisticsUpdatedEventHandler handler = (sender, e) => onPass(++passes);
            service.CanBusStatisticsUpdated += handler;
            try
            {
                // The private clientId field and ReadThread method are found by name, so renaming
                // either gives null and a NullReferenceException here. Invoke runs the loop to its
                // end on this thread, so onPass has to disconnect the client at some pass. An
                // assertion failing inside onPass arrives wrapped in a TargetInvocationException.
                typeof(BusStatisticsService).GetField("clientId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, client);
                typeof(BusStatisticsService).GetMethod("ReadThread", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { client });
            }
            finally
            {
                // Removed in finally because the service from the locator outlives this test and
                // would otherwise keep calling a stale onPass.
                service.CanBusStatisticsUpdated -= handler;
            }
        }

        private void Disconnect(short client)
        {
            this.rp1210.Disconnect(client);
            // Dropped from clients so Dispose does not disconnect the same id a second time.
            this.clients.Remove(client);
        }

        [Fact]
        public void SettingsListTheInstalledAdaptersAndTheDeviceGivesItsCableId()
        {
            WriteAdapter("CONFIG=0x010000 1\nCONFIG=0x010001 0x49A501\nCONFIG=0x010002 20261214\nCONFIG=0x010003 0xBEEF\n");
            var settings = ViewModelLocator.SettingsViewModel;

            // Vendors come in the order of rp121032.ini's APIImplementations list, as
            // ReadAllVendorInfo returns them.
            Assert.Equal(new[] { "CIL7R32", "NULN3R32", "NULN2R32", "CULN3R32" }, settings.Vendors.Select(v => v.BaseName));
            // Selecting a vendor fills Devices with that vendor's devices; this one lists exactly
            // one.
            settings.SelectedVendor = settings.Vendors.Single(v => v.BaseName == "CULN3R32");
            var device = Assert.Single(settings.Devices);
            Assert.Equal("USB-Link 3, USB", device.Description);

            // SettingsViewModel reads the cable id on a worker thread that reports through the
            // dispatcher; this is the call it makes.
            var cable = this.rp1210.GetCableId(settings.SelectedVendor, device);
            Assert.Equal(0x49A501u, cable.ModelNumber);
            Assert.Equal(CableModels.Locking9Pin, cable.SupportedProtocols.CableFamily);
            Assert.True(cable.SupportedProtocols.Can3);
            Assert.Equal(20261214u, cable.ProgramDate);

            // Another cable, a 9-pin one with CAN 1 only, read on the same service.
            WriteAdapter("CONFIG=0x010000 1\nCONFIG=0x010001 0x49A515\nCONFIG=0x010002 20261214\nCONFIG=0x010003 0xBEEF\n");
            // Only the model number differs from the first file, and the protocols change with it,
            // so GetCableId reads the adapter afresh on each call.
            cable = this.rp1210.GetCableId(settings.SelectedVendor, device);
            Assert.True(cable.SupportedProtocols.Can1);
            Assert.False(cable.SupportedProtocols.Can3);
        }

        /// <summary>
        /// ConnectionService with the locator's Rp1210Service; the statistics service is a recorder
        /// of the client id, since the real one's thread hands its results to the dispatcher.
        /// </summary>
        private static ConnectionService NewConnectionService(StatisticsStarts statistics, List<ConnectionType> states)
        {
            var connection = new ConnectionService(ServiceLocator.Current.GetInstance<IRp1210Service>(), statistics) { SelectedVendor = Vendor, SelectedChannel = 1 };
            // Set after construction because it indexes the SelectedVendor that the initializer
            // has just set.
            connection.SelectedDevice = connection.SelectedVendor.Devices[0];
            // The event can arrive on the connect worker thread. The lock and PulseAll let
            // WaitFor, blocked in Monitor.Wait on the same list, wake and check again.
            connection.ConnectionTypeChanged += (sender, e) => { lock (states) { states.Add(e.ConnectionType); Monitor.PulseAll(states); } };
            return connection;
        }

        private static void WaitFor(List<ConnectionType> states, ConnectionType state)
        {
            lock (states)
            {
                while (!states.Contains(state))
                {
                    // Monitor.Wait gives up the lock while waiting and returns false after 10
                    // seconds without a pulse. The loop is needed because a pulse may be for a
                    // state other than the awaited one, and each wake starts a fresh 10 seconds.
                    Assert.True(Monitor.Wait(states, 10000), "no " + state);
                }
            }
        }

        [Fact]
        public void ConnectReachesConnectedWithTheAdaptersBaudRateAndDisconnectReleasesTheAdapter()
        {
            // SPEED=250000 is expected to show as the 250K baud rate.
            WriteAdapter("SPEED=250000\n");
            var statistics = new StatisticsStarts();
            var states = new List<ConnectionType>();
            var connection = NewConnectionService(statistics, states);

            connection.BeginConnect();
            WaitFor(states, ConnectionType.Connected);
            Assert.Equal("250K", connection.ConnectionBaudRate);
            Assert.Equal(ConnectionStatus.None, connection.ConnectionStatus);
            Assert.True(this.rp1210.IsConnected);
            Assert.Equal(1u, this.rp1210.ConnectedChannel);
            // Exactly one statistics start, for the connected client.
            Assert.Single(statistics.Clients);

            connection.BeginDisconnect();
            WaitFor(states, ConnectionType.Disconnected);
            // The full list proves each transition was raised once, and in this order.
            Assert.Equal(new List<ConnectionType> { ConnectionType.Connecting, ConnectionType.Connected, ConnectionType.Disconnecting, ConnectionType.Disconnected }, states);
            Assert.False(this.rp1210.IsConnected);
        }

        [Fact]
        public void ConnectWithoutTheAdapterEndsDisconnectedWithTheVciConnectionError()
        {
            // No WriteAdapter here, so no adapter file exists and the connect fails.
            var statistics = new StatisticsStarts();
            var states = new List<ConnectionType>();
            var connection = NewConnectionService(statistics, states);

            connection.BeginConnect();
            WaitFor(states, ConnectionType.Disconnected);
            Assert.Equal(ConnectionStatus.VciConnectionError, connection.ConnectionStatus);
            Assert.Equal(new List<ConnectionType> { ConnectionType.Connecting, ConnectionType.Disconnected }, states);
            Assert.Empty(statistics.Clients);
            Assert.False(this.rp1210.IsConnected);

            // With no vendor selected the connect throws on its worker thread, and ends the same way.
            var noVendorStates = new List<ConnectionType>();
            var noVendor = NewConnectionService(statistics, noVendorStates);
            // Cleared only after NewConnectionService, which needs a vendor to pick its device.
            noVendor.SelectedVendor = null;
            noVendor.BeginConnect();
            WaitFor(noVendorStates, ConnectionType.Disconnected);
            Assert.Equal(ConnectionStatus.VciConnectionError, noVendor.ConnectionStatus);
        }

        [Fact]
        public void AnAdapterLostWhileConnectedEndsTheConnectionWithVciDisconnected()
        {
            WriteAdapter("SPEED=500000\n");
            var statistics = new StatisticsStarts();
            var states = new List<ConnectionType>();
            var connection = NewConnectionService(statistics, states);
            connection.BeginConnect();
            WaitFor(states, ConnectionType.Connected);
            short client = statistics.Clients.Single();
            // Added so Dispose disconnects it if the connection service has not already.
            this.clients.Add(client);

            // Removing the file takes the adapter away under a live connection; the next read
            // gives null rather than throwing.
            File.Delete(this.adapter);
            Assert.Null(this.rp1210.ReadMessages(client));

            WaitFor(states, ConnectionType.Disconnected);
            Assert.Equal(ConnectionStatus.VciDisconnected, connection.ConnectionStatus);
            Assert.False(this.rp1210.IsConnected);
        }

        private static IModuleService FreshModules()
        {
            var modules = ServiceLocator.Current.GetInstance<IModuleService>();
            // The module service is shared across tests, so modules from an earlier test are
            // cleared first.
            modules.ClearModules();
            // Resolved so the parser exists before the notifications below, which start its next
            // session.
            ServiceLocator.Current.GetInstance<IJ1939ParsingService>();
            ServiceLocator.Current.GetInstance<IConnectionService>().SelectedVendor = Vendor;
            // Leaving playback mode sets the connection Disconnected, which starts the parser's
            // next session (timestamps and known addresses).
            Messenger.Default.Send(new NotificationMessage(NotificationTokens.EnablePlaybackButtons));
            Messenger.Default.Send(new NotificationMessage(NotificationTokens.LeavePlaybackMode));
            return modules;
        }

        [Fact]
        public void TheAdaptersClaimsAndMessagesListTheModulesWithTheirNameAndMessageTimes()
        {
            // The engine claims its address again at 1500.
            WriteAdapter(Messages + EngineClaim.Replace("1000", "1500") + "\n");
            var modules = FreshModules();
            // The connection bar over a connection service of its own, which no notification moves
            // later: the bar's connection handling needs WPF.
            var connection = new ConnectionService(this.rp1210, new StatisticsStarts());
            // With the connection left as constructed, CanExecute turns true only after the
            // modules below arrive.
            Messenger.Default.Unregister(connection);
            var record = new ConnectionBarViewModel(connection, modules, ServiceLocator.Current.GetInstance<IRecordingService>(), new PlaybackService()).StartRecordingCommand;
            Assert.False(record.CanExecute(null));
            short client = Connect();
            // The claim: timestamp, PGN, priority, source and destination, and the 8-byte NAME.
            var claim = this.rp1210.ReadMessages(client);
            // 18 bytes: 4 of timestamp, 3 of PGN, then the priority, source and destination bytes
            // and the 8 of the NAME, the RP1210 J1939 read layout.
            Assert.Equal(18, claim.Count);
            ServiceLocator.Current.GetInstance<IJ1939ParsingService>().ParseMessage(claim);

            // Reads the remaining messages, including the repeated claim at 1500.
            ReadAndParse(this.rp1210, client);

            Assert.True(record.CanExecute(null));
            Assert.Equal(new uint[] { 0, 3 }, modules.Modules.Select(m => m.SourceAddress));
            var engine = modules.Modules[0];
            Assert.Equal("Engine #1", engine.ModuleDescription);
            Assert.Equal(1u, engine.Channel);
            Assert.Equal("Cummins Inc (formerly Cummins Engine Co)", engine.NAME.Manufacturer.ManufacturerString);
            Assert.Equal("On-Highway Equipment", engine.NAME.IndustryGroup.Description);
            Assert.Equal("Non-specific System", engine.NAME.VehicleSystem.VehicleSystemDescription);
            Assert.Equal("Engine", engine.NAME.Function.FunctionString);
            Assert.Equal(12345u, engine.NAME.SerialNumber);
            Assert.True(engine.NAME.ArbitraryAddressCapable);
            // Source 0 is seen at 1000, 1100, 1300 and 1500, with gaps of 100, 200 and 200, so
            // both the last gap and the longest are 200.
            Assert.Equal(1500ul, engine.CurrentMessageTimeStampInMs);
            Assert.Equal(200ul, engine.MessageTimeStampDelta);
            Assert.Equal(200ul, engine.LongestMessageTimeStampDelta);

            var transmission = modules.Modules[1];
            Assert.Equal("Transmission #1", transmission.ModuleDescription);
            // Source 3 never sends an address claim, so it has no NAME; its only message is at
            // 1150.
            Assert.Null(transmission.NAME);
            Assert.Equal(1150ul, transmission.CurrentMessageTimeStampInMs);
        }

        [Fact]
        public void BusStatisticsGiveCurrentMinMaxAndAverageAndClearingResetsThem()
        {
            WriteAdapter(Statistics);
            short client = Connect();
            var service = ServiceLocator.Current.GetInstance<IBusStatisticsService>();
            Func<BusStatsParamId, IExtendedStatistics> stat = id => service.Statistics.ExtStats.First(s => s.ParameterId == id);
            var afterClear = new List<string>();

            RunStatisticsLoop(client, pass =>
            {
                if (pass == 1)
                {
                    // Pass 1: with one sample of 12, the current, minimum, maximum and average are
                    // all 12, and the average shows three decimals.
                    Assert.Equal(new[] { "12", "12", "12", "12.000" }, new[] { stat(BusStatsParamId.TOTAL_BUSLOAD).Current, stat(BusStatsParamId.TOTAL_BUSLOAD).Min, stat(BusStatsParamId.TOTAL_BUSLOAD).Max, stat(BusStatsParamId.TOTAL_BUSLOAD).Average });
                    Assert.Equal("5", stat(BusStatsParamId.TOTAL_CAN_ERRORS).Current);
                    Assert.Equal("3", stat(BusStatsParamId.TRANSMIT_ERROR_COUNT).Current);
                    Assert.Equal(J1939DatalinkDiagnosticTool.Strings.ErrorActive, stat(BusStatsParamId.CHIP_STATE).Current);
                    // Changes only the busload value, so the next pass reads 20.
                    WriteAdapter(Statistics.Replace("BUSSTAT=80 12", "BUSSTAT=80 20"));
                }
                else if (pass == 2)
                {
                    // Two samples, 12 then 20: minimum 12, maximum 20, average (12 + 20) / 2 =
                    // 16.000.
                    Assert.Equal(new[] { "20", "12", "20", "16.000" }, new[] { stat(BusStatsParamId.TOTAL_BUSLOAD).Current, stat(BusStatsParamId.TOTAL_BUSLOAD).Min, stat(BusStatsParamId.TOTAL_BUSLOAD).Max, stat(BusStatsParamId.TOTAL_BUSLOAD).Average });
                    ViewModelLocator.CanBusStatisticsViewModel.ClearBusStatsCommand.Execute(null);
                    // Read straight after the clear: the maxima show N/A until a new sample
                    // arrives.
                    afterClear.AddRange(new[] { stat(BusStatsParamId.TOTAL_BUSLOAD).Max, stat(BusStatsParamId.TOTAL_CAN_ERRORS).Max });
                }
                else
                {
                    // Pass 3 reads 0 errors and the Normal chip state although the file still
                    // lists 5 and 3, so the clear reaches the adapter's counters, not only the
                    // shown values. Disconnecting here ends the loop.
                    afterClear.AddRange(new[] { stat(BusStatsParamId.TOTAL_CAN_ERRORS).Current, stat(BusStatsParamId.TRANSMIT_ERROR_COUNT).Current, stat(BusStatsParamId.CHIP_STATE).Current });
                    Disconnect(client);
                }
            });

            string na = J1939DatalinkDiagnosticTool.Strings.N_A;
            Assert.Equal(new[] { na, na, "0", "0", J1939DatalinkDiagnosticTool.Strings.Normal }, afterClear);
        }

        [Fact]
        public void ASessionOfModulesAndStatisticsIsRecordedAndPlayedBack()
        {
            WriteAdapter(Messages + Statistics);
            var modules = FreshModules();
            // Recordings go under Root so the test can find the file and later delete its folder.
            ViewModelLocator.SettingsViewModel.RecordingsLocation = Path.Combine(Root, "Recordings");
            var recording = ServiceLocator.Current.GetInstance<IRecordingService>();
            var saved = new ManualResetEventSlim();
            // Saving completes on another thread; this handler releases the wait below when the
            // completion notification is sent.
            Messenger.Default.Register<NotificationMessage>(this, m => { if (m.Notification == NotificationTokens.SavingRecordingDataComplete) saved.Set(); });
            short client = Connect();

            recording.StartRecording();
            ReadAndParse(this.rp1210, client);
            // Disconnecting on the first pass ends the loop after a single statistics sample,
            // which the recording then holds.
            RunStatisticsLoop(client, pass => Disconnect(client));
            Task.Run(() => recording.StopRecording());
            Assert.True(saved.Wait(10000));
            // Unregistered so the handler does not outlive this test.
            Messenger.Default.Unregister(this);
            string file = Path.Combine(Root, "Recordings", recording.GetRecordingFileName());

            var playback = ServiceLocator.Current.GetInstance<IPlaybackService>();
            var moduleEvents = new List<SnapshotModuleData>();
            var statistics = new List<SnapshotBusStatistics>();
            var stopped = new ManualResetEventSlim();
            EventHandler<SnapshotModuleDataUpdatedEventArgs> onModule = (s, e) => { lock (moduleEvents) moduleEvents.Add(e.Module); };
            EventHandler<SnapshotCanBusStatisticsUpdatedEventArgs> onStatistics = (s, e) => { lock (statistics) statistics.AddRange(e.Statistics); };
            // Set from whichever state change finds the playback stopped, after the file has been
            // played through.
            EventHandler onState = (s, e) => { if (playback.IsStopped) stopped.Set(); };
            playback.ModuleUpdated += onModule;
            playback.CanBusStatisticUpdated += onStatistics;
            playback.PlaybackStateChanged += onState;
            try
            {
                Task.Run(() => playback.Start(file)).Wait();
                Assert.True(stopped.Wait(10000));

                // Sorted before comparing, so the test does not rely on the order of playback's
                // modules.
                Assert.Equal(new uint[] { 0, 3 }, playback.Modules.Select(m => m.SourceAddress).OrderBy(a => a));
                var engine = playback.Modules.Single(m => m.SourceAddress == 0);
                Assert.Equal("Engine #1", engine.ModuleDescription);
                Assert.Equal("Cummins Inc (formerly Cummins Engine Co)", engine.Manufacturer);
                Assert.Equal("On-Highway Equipment", engine.IndustryGroup);
                // A delta of 200 matches the gaps of source 0 in Messages.
                Assert.Contains(moduleEvents, d => d.ModuleId == engine.Id && d.MessageTimeStampDelta == 200);
                Assert.Contains(statistics, s => s.ParameterId == BusStatsParamId.TOTAL_BUSLOAD && s.Current == "12");
                Assert.Contains(statistics, s => s.ParameterId == BusStatsParamId.TOTAL_CAN_ERRORS && s.Current == "5");

                // The CAN Bus Statistics page, its handler run here on the UI thread, fills both grids.
                var page = new PlaybackCanBusStatisticsViewModel(new PlaybackService());
                page.ShowHideStatsCommand.Execute(null);
                typeof(PlaybackCanBusStatisticsViewModel).GetMethod("PlaybackService_CanBusStatisticUpdated", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(page, new object[] { playback, new SnapshotCanBusStatisticsUpdatedEventArgs(0, statistics) });
                Assert.Equal(9, page.MainStats.Count);
                Assert.Equal(10, page.OtherStats.Count);
                // After this second toggle of ShowHideStatsCommand, the label reads HideBusStats.
                page.ShowHideStatsCommand.Execute(null);
                Assert.Equal(J1939DatalinkDiagnosticTool.Strings.HideBusStats, page.ShowHideStatsString);

                // The Recordings page lists the recording, and nothing once its folder is gone.
                var recordings = new RecordingsViewModel();
                MethodInfo fileList = typeof(RecordingsViewModel).GetMethod("GetFileList", BindingFlags.NonPublic | BindingFlags.Instance);
                // GetFileList is private and returns a Task. It is invoked on a worker task and
                // its Result is taken, giving the recording's full path.
                Assert.Equal(new[] { file }, Task.Run(() => (Task<List<string>>)fileList.Invoke(recordings, null)).Result);
                // With the folder gone, the list comes back empty rather than throwing.
                Directory.Delete(Path.GetDirectoryName(file), true);
                Assert.Empty(Task.Run(() => (Task<List<string>>)fileList.Invoke(recordings, null)).Result);
            }
            finally
            {
                playback.ModuleUpdated -= onModule;
                playback.CanBusStatisticUpdated -= onStatistics;
                playback.PlaybackStateChanged -= onState;
                // Runs in finally, after the handlers are removed, even when an assertion above
                // fails.
                playback.Exit();
            }
        }

        [Fact]
        public void BackReturnsToThePreviousPage()
        {
            var navigation = ServiceLocator.Current.GetInstance<INavigationService>();
            var settings = navigation.NavigateTo<SettingsViewModel>();
            navigation.NavigateTo<CanBusStatisticsViewModel>();

            // GetPreviousScreen returns the settings page and also makes it the current screen, as
            // the second assert shows.
            Assert.Same(settings, navigation.GetPreviousScreen());
            Assert.Same(settings, navigation.CurrentlyDisplayedScreen);
        }

        /// <summary>Stands in for BusStatisticsService in ConnectionService: records the client ids it is started with.</summary>
        private class StatisticsStarts : IBusStatisticsService
        {
            public readonly List<short> Clients = new List<short>();

            public event CanBusStatisticsUpdatedEventHandler CanBusStatisticsUpdated;

            public BusStatistics Statistics => null;

            public bool TotalErrorsClimbing => false;

            /// <summary>
            /// Returns true for every client, so ConnectionService sees the statistics start
            /// succeed. Statistics stays null and CanBusStatisticsUpdated is never raised.
            /// </summary>
            public bool StartStatisticsThread(short clientId)
            {
                this.Clients.Add(clientId);
                return true;
            }
        }
    }
}
