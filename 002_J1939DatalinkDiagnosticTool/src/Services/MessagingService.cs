/*
 * Starts a pair of worker threads for an RP1210 client whenever the connection service reports a
 * connection, and stops them through a shared ManualResetEventSlim when it reports a disconnect.
 * The reader thread polls the adapter and hands each batch of messages to the J1939 parsing
 * service. After about a second with no traffic, it asks the statistics view model to refresh its
 * modules. The writer thread waits two seconds, broadcasts one request for address claims, and
 * ends. The event is reset before the threads start and set on disconnect, so every wait in either
 * thread also serves as a delay that a disconnect can cut short.
 */
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.Collections.Generic;
using System.Threading;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class MessagingService : IMessagingService
    {
        private readonly IRp1210Service rp1210Service;
        private readonly IJ1939ParsingService j1939ParsingService;
        private readonly IConnectionService connectionService;
        private readonly IModuleService moduleService;
        /// <summary>
        /// Unsignalled while connected; setting it wakes the waits in both threads early so they
        /// can exit.
        /// </summary>
        private ManualResetEventSlim connectionEvent;
        private Thread readThread;
        private Thread writerThread;

        public MessagingService(IRp1210Service rp1210Service, IJ1939ParsingService j1939ParsingService, IConnectionService connectionService, IModuleService moduleService)
        {
            this.rp1210Service = rp1210Service;
            this.j1939ParsingService = j1939ParsingService;
            this.connectionService = connectionService;
            this.moduleService = moduleService;
            this.connectionService.ConnectionTypeChanged += ConnectionService_ConnectionTypeChanged;
            this.connectionEvent = new ManualResetEventSlim(false);
        }

        private void ConnectionService_ConnectionTypeChanged(object sender, ConnectionTypeEventArgs e)
        {
            // Only Connected and Disconnecting are acted on; every other connection type is
            // ignored.
            switch (e.ConnectionType)
            {
                case ConnectionType.Connected:
                    {
                        // The reset must come before the threads start, otherwise an event left
                        // set by the last disconnect would make both threads exit at once.
                        this.connectionEvent.Reset();
                        this.StartMessagingThreads(e.ClientId);
                        break;
                    }

                case ConnectionType.Disconnecting:
                    {
                        this.connectionEvent.Set();
                        break;
                    }
            }
        }

        public bool StartMessagingThreads(short clientId)
        {
            // Addresses found during an earlier connection are dropped, so this session's parsing
            // starts from none.
            this.j1939ParsingService.SourceAddressesFound.Clear();

            this.readThread = new Thread(this.Thread_ReadMessages);
            // The client id is passed boxed as the thread argument and unboxed as a short in each
            // thread body.
            this.readThread.Start(clientId);

            this.writerThread = new Thread(this.Thread_WriteMessages);
            this.writerThread.Start(clientId);

            return true;
        }

        private void Thread_WriteMessages(object parameter)
        {
            var clientId = (short)parameter;

            // Wait returns true only if the event was set, meaning a disconnect arrived within the
            // two seconds, so nothing is sent.
            if (this.connectionEvent.Wait(2000))
            {
                return;
            }

            // 255 is the J1939 global address, so the request for PGN 60928 (address claim) goes
            // to every controller on the bus.
            this.SendClaimAddressMessage(clientId, 255);

            // Keeps the writer alive for up to two more seconds, or until a disconnect, before the
            // thread ends.
            this.connectionEvent.Wait(2000);
        }

        private void SendClaimAddressMessage(short clientId, byte sourceAddressToRequest)
        {
            List<byte> messageWithWaitTolerance = new List<byte>
            {
                0x00,       // PGN 59904 (Request), byte 1
                0xEA,       // PGN 59904 (Request), byte 2
                0x00,       // PGN 59904 (Request), byte 3
                0x06,       // Priority
                0xF9,       // Source Address

                sourceAddressToRequest,  // Destination Address

                0x00,       // Requested PGN, byte 1
                0xEE,       // Requested PGN, byte 2
                0x00        // Requested PGN, byte 3
            };

            this.rp1210Service.SendMessage(clientId, messageWithWaitTolerance);
        }

        private void Thread_ReadMessages(object parameter)
        {
            var clientId = (short)parameter;

            this.rp1210Service.SendCommand(clientId, SendCommand.SuspendCanNetworkTraffic, new List<byte>());
            this.rp1210Service.GetVbatt(clientId);
            double waitTime = 0;
            double maxWaitTime = 1000;

            bool isFound = false;

            while (this.rp1210Service.IsConnected)
            {
                var messages = this.rp1210Service.ReadMessages(clientId);
                if (messages == null)
                {
                    // A null read means nothing arrived; the 100 ms wait both paces polling and
                    // ends the loop on disconnect.
                    if (this.connectionEvent.Wait(100))
                    {
                        // Disconnecting, exiting thread
                        break;
                    }

                    waitTime += 100.0;
                    // Idle time grows in 100 ms steps, so the eleventh empty read in a row (1100 >
                    // 1000) triggers one module refresh; isFound blocks repeats until a message
                    // arrives and resets both values.
                    if (waitTime > maxWaitTime && !isFound)
                    {
                        isFound = true;
                        ViewModelLocator.ModuleStatisticsViewModel.UpdateModules();
                    }
                    continue;
                }

                isFound = false;
                waitTime = 0.0;
                this.j1939ParsingService.ParseMessage(messages);
            }
        }
    }
}
