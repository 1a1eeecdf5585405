/*
 * Polls RP1210 bus statistics for one client on a dedicated thread and turns the raw values into
 * display statistics. ReadThread fetches the configured items through IRp1210Service about every
 * 200 ms while the service reports a connection. UpdateDisplay then converts the non-clearable
 * readings (voltages, temperatures) into current, min, max and average strings. It also folds the
 * clearable error counters into a total and a CAN error state, pushes the result to the
 * CanBusStatisticsViewModel and raises CanBusStatisticsUpdated. A ClearCanBusStats notification
 * clears the device counters and resets every extended statistic under the same lock the update
 * takes.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.ViewModel;
using Dorvodor.Rp1210Api;
using Dorvodor.Rp1210Api.Ioctl;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class BusStatisticsService : IBusStatisticsService
    {
        #region Definitions

        /// <summary>
        /// Ten-second window. Divided by 50 it gives the 200 ms polling period of ReadThread, so
        /// the 50-entry ValuesQueue spans roughly this window when each pass is fast.
        /// </summary>
        private const int SampleWindowMs = 10000;

        // Maximum number of points to average based on the sample rate
        private readonly int ValuesQueueMax;

        /// <summary>
        /// A new polling thread is created by each StartStatisticsThread call. It ends on its own
        /// once the RP1210 service stops reporting a connection.
        /// </summary>
        private Thread readThread;

        private IRp1210Service rp1210Service;

        /// <summary>
        /// Client id saved by StartStatisticsThread and used by ClearData; until a thread has been
        /// started it holds 0.
        /// </summary>
        private short clientId;

        /// <summary>
        /// The last two TotalErrsTxRx readings are shifted each pass in UpdateClearableData, and
        /// TotalErrorsClimbing compares them.
        /// </summary>
        private double previousTotalCanErrors;

        private double currentTotalCanErrors;

        #endregion

        #region Properties

        public event CanBusStatisticsUpdatedEventHandler CanBusStatisticsUpdated;

        public BusStatistics Statistics { get; set; }

        /// <summary>
        /// True only when the latest total error count is higher than the one before, e.g. 12 after
        /// 10. Equal or lower readings give false.
        /// </summary>
        public bool TotalErrorsClimbing
        {
            get
            {
                return currentTotalCanErrors > previousTotalCanErrors;
            }
        }

        /// <summary>
        /// The view model is taken from the locator once, at construction. UpdateClearableData
        /// looks up statistics in its CompleteStatistics, and UpdateDisplay pushes Statistics to
        /// it.
        /// </summary>
        private CanBusStatisticsViewModel canBusStatisticsVm = ViewModelLocator.CanBusStatisticsViewModel;

        #endregion

        #region Constructors

        public BusStatisticsService(IRp1210Service rp1210Service)
        {
            this.rp1210Service = rp1210Service;

            Statistics = new BusStatistics();

            // The shared messenger calls the handler on the sender's thread, so a clear can arrive
            // while ReadThread is polling. That is why ClearData takes the Statistics lock.
            Messenger.Default.Register<NotificationMessage<bool>>(this, HandleNotificationMessageWithBoolContent);

            previousTotalCanErrors = 0;
            currentTotalCanErrors = 0;

            // Fifty samples at the 200 ms period make the running average cover about
            // SampleWindowMs.
            ValuesQueueMax = 50;
        }

        #endregion

        #region Message Registration

        private void HandleNotificationMessageWithBoolContent(NotificationMessage<bool> message)
        {
            if (message.Notification == NotificationTokens.ClearCanBusStats)
            {
                ClearData();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Stores the client id and starts a background polling thread for it. It returns true in
        /// every case, and each further call starts another thread.
        /// </summary>
        public bool StartStatisticsThread(short clientId)
        {
            readThread = new Thread(ReadThread);
            this.clientId = clientId;
            readThread.Start(clientId);
            return true;
        }

        /// <summary>
        /// The argument is the boxed short client id. Values are fetched into Statistics' config
        /// lists once before the loop, then again on each pass before the display is updated.
        /// </summary>
        private void ReadThread(object client)
        {
            short clientId = (short)client;

            rp1210Service.GetBusStats(clientId, Statistics.AllConfigItems);
            rp1210Service.GetBusStats(clientId, Statistics.addlClearableConfigs);

            while (rp1210Service.IsConnected)
            {
                //update
                rp1210Service.GetBusStats(clientId, Statistics.AllConfigItems);
                rp1210Service.GetBusStats(clientId, Statistics.addlClearableConfigs);

                // The stopwatch times only UpdateDisplay, so the GetBusStats calls add to the 200
                // ms period. Example: an update taking 30 ms leads to a 170 ms sleep, and one
                // taking 250 ms leads to no sleep.
                Stopwatch stopwatch = Stopwatch.StartNew();

                UpdateDisplay();

                stopwatch.Stop();

                long elapsedTime = stopwatch.ElapsedMilliseconds;

                if (elapsedTime < SampleWindowMs/50)
                {
                    Thread.Sleep((int)((SampleWindowMs / 50) - elapsedTime));
                }
            }
        }

        private void UpdateDisplay()
        {
            // Non-clearable values are processed before clearable ones, and the view model gets
            // the statistics only after both have been updated. Locked on Statistics, as ClearData
            // and the recording copy are, so a clear never runs in the middle of an update.
            lock (Statistics)
            {
                UpdateNonClearableData();
                UpdateClearableData();
            }

            canBusStatisticsVm.UpdateStatistics(Statistics);

            // The event args carry the current time in DateTime ticks and an array snapshot of the
            // extended statistics.
            if (CanBusStatisticsUpdated != null)
            {
                CanBusStatisticsUpdated(this, new CanBusStatisticUpdatedEventArgs(System.DateTime.Now.Ticks, Statistics.ExtStats.ToArray()));
            }
        }

        /// <summary>
        /// Converts each non-clearable raw value, found by parameter id in AllConfigItems, and
        /// updates the matching extended statistic. Min and Max are strings that start as
        /// Strings.N_A and are parsed back to doubles for comparison.
        /// </summary>
        private void UpdateNonClearableData()
        {
            double value;
            bool displayWithThreeDecimalPoints = false;

            // Cast to the concrete DeviceInfo because the battery conversion depends on the
            // device's description text.
            DeviceInfo TempDevice = (DeviceInfo)rp1210Service.SelectedDevice;

            foreach (ConfigItem nonClearableConfig in Statistics.nonClearableConfigs)
            {
                //find the nonClearableConfigItem from the largest list in statistics.
                ConfigItem modbusConfig = Statistics.AllConfigItems.FirstOrDefault(o => o.Parameter == nonClearableConfig.Parameter);

                BusStatsParamId busStatParameter = (BusStatsParamId)modbusConfig.Parameter;
                value = modbusConfig.Value;

                switch (busStatParameter)
                {
                    case BusStatsParamId.vBattery1:
                    case BusStatsParamId.vBattery2:
                        // Two linear conversions are chosen by the device description. With the
                        // first, raw 4095 gives 35.712 - 1.899 = 33.813. With the second, raw
                        // 21710 gives (21710 - 4164.4) / 1754.6, about 10.0.
                        if (TempDevice.Description.Contains("USB-Link 3"))
				        {
					        // This conversion is accurate +/- 0.020 DC Volts the device in every zone we tested.
					        value = (35.712 * modbusConfig.Value / 4095) - 1.899;
                            displayWithThreeDecimalPoints = true;
                        }
				        else
				        {
					        // This conversion is accurate +/- 0.200 DC Volts the device in every zone we tested.
					        value = (modbusConfig.Value - 4164.4) / 1754.6;
                            displayWithThreeDecimalPoints = true;
                        }
                        break;
                    case BusStatsParamId.vModbusSupplyCommercial:
                    case BusStatsParamId.vModbusSupplyExtended:
                    case BusStatsParamId.TemperatureCommercial:
                    case BusStatsParamId.TemperatureExtended:
                        // Scaled by one tenth: raw 253 becomes 25.3 and is shown as "25.300".
                        value = modbusConfig.Value * .1;
                        displayWithThreeDecimalPoints = true;
                        break;
                    default:
                        value = modbusConfig.Value;
                        displayWithThreeDecimalPoints = false;
                        break;
                }

                IExtendedStatistics extendedStat = Statistics.ExtStats.FirstOrDefault(stat => stat.ParameterId == busStatParameter);

                if (extendedStat != null)
                {
                    // Zeros are ignored until the first non-zero reading; after that every reading
                    // counts as a sample, but only non-zero ones change Min, Max and Accumulated.
                    // Example: readings 0, 5, 0 give Samples 2, Min and Max 5, Accumulated 5, and
                    // Average 2.5 over the queue [5, 0].
                    if (value != 0 || extendedStat.Samples > 0)
                    {
                        extendedStat.Samples++;

                        if (value != 0)
                        {
                            if ((Strings.N_A == extendedStat.Min) || (System.Convert.ToDouble(extendedStat.Min) > value))
                            {
                                extendedStat.Min = displayWithThreeDecimalPoints ? value.ToString("F3") : System.Convert.ToString(value);
                            }
                            if ((Strings.N_A == extendedStat.Max) || (System.Convert.ToDouble(extendedStat.Max) < value))
                            {
                                extendedStat.Max = displayWithThreeDecimalPoints ? value.ToString("F3") : System.Convert.ToString(value);
                            }

                            extendedStat.Accumulated += value;
                        }

                        // The oldest entry is dropped before adding, so Average is a moving mean
                        // of at most ValuesQueueMax readings.
                        if (extendedStat.ValuesQueue.Count >= ValuesQueueMax)
                        {
                            extendedStat.ValuesQueue.Dequeue();
                        }

                        extendedStat.ValuesQueue.Enqueue(value);

                        extendedStat.Average = extendedStat.ValuesQueue.Average().ToString("F3");
                    }
                }
                // Current is written on every pass, including readings skipped above, with three
                // decimals for converted values.
                extendedStat.Current = displayWithThreeDecimalPoints ? value.ToString("F3") : System.Convert.ToString(value);
            }
        }

        /// <summary>
        /// Walks the clearable counters, then the additional clearable list, updating each
        /// statistic through UpdateStatDisplay. Along the way it collects a sum of individual error
        /// counters, the reported total, and the TEC and REC values. After both loops the total
        /// falls back to the sum when the device reported none, and TEC and REC set the CAN state.
        /// </summary>
        private void UpdateClearableData()
        {
            double summed_tx_rx_errs = 0;
            double summed_rx_errs = 0;
            bool updateStatDisplay = true;

            uint tec = 0;
            uint rec = 0;

            foreach (ConfigItem clearableConfig in Statistics.clearableConfigs)
            {
                //find the clearableConfigItem from the largest list in statistics.
                ConfigItem item = Statistics.AllConfigItems.FirstOrDefault(o => o.Parameter == clearableConfig.Parameter);

                BusStatsParamId busStatParameter = (BusStatsParamId)item.Parameter;
                double value = item.Value;

                // This lookup uses the view model's CompleteStatistics, and only parameters found
                // there are processed. UpdateStatDisplay then writes to the matching entry in
                // Statistics.ExtStats.
                IExtendedStatistics extendedStat = canBusStatisticsVm.CompleteStatistics.ExtStats.FirstOrDefault(stat => stat.ParameterId == busStatParameter);

                if (extendedStat != null)
                {
                    //add additional processing as needed for specific status params.
                    switch (busStatParameter)
                    {
                        case BusStatsParamId.BusUp:
                            // Raw 0 shows bus on and any other value bus off. UpdateStatDisplay is
                            // skipped, since it would overwrite this text with the number.
                            extendedStat.Current = ((0 == value) ? Strings.BusOn : Strings.BusOff);
                            updateStatDisplay = false;
                            break;
                        case BusStatsParamId.RxBufferOverflow:
                        case BusStatsParamId.TxArbitrationLoss:
                        case BusStatsParamId.TxBusDominant:
                        case BusStatsParamId.TxBufferOverflow:
                        case BusStatsParamId.TxErrorConfirmation:
                            {
                                // Individual error counters are summed for the fallback total,
                                // e.g. 3 overflows plus 2 arbitration losses make 5.
                                summed_tx_rx_errs += value;
                                updateStatDisplay = true;
                                break;
                            }
                        case BusStatsParamId.TotalErrsTxRx:
                            {
                                summed_rx_errs = value;
                                // The previous reading is shifted before the new one is stored, so
                                // TotalErrorsClimbing compares consecutive passes. A zero total is
                                // not passed to UpdateStatDisplay.
                                previousTotalCanErrors = currentTotalCanErrors;
                                currentTotalCanErrors = summed_rx_errs;
                                updateStatDisplay = (summed_rx_errs > 0);
                                break;
                            }
                        // TEC and REC are both displayed and kept for UpdateStateData after the
                        // loops.
                        case BusStatsParamId.TEC: // get state from bus error counts
                            {
                                tec = (uint)value;
                                updateStatDisplay = true;
                                break;
                            }
                        case BusStatsParamId.REC: // get state from bus error counts
                            {
                                rec = (uint)value;
                                updateStatDisplay = true;
                                break;
                            }
                        default:
                            updateStatDisplay = true;
                            break;
                    }

                    if (updateStatDisplay)
                    {
                        UpdateStatDisplay(busStatParameter, value);
                    }
                }
            }

            //add additional clearable statistics not covered by IOCTL fn 9
            foreach (ConfigItem item in Statistics.addlClearableConfigs)
            {
                // Items here are read directly rather than looked up in AllConfigItems, and lost
                // received messages join the error sum.
                BusStatsParamId busStatParameter = (BusStatsParamId)item.Parameter;
                double value = item.Value;

                switch (busStatParameter)
                {
                    case BusStatsParamId.RxLostMessage:
                        {
                            summed_tx_rx_errs += value;
                            updateStatDisplay = true;
                            break;
                        }
                    default:
                        updateStatDisplay = true;
                        break;
                }

                if (updateStatDisplay)
                {
                    UpdateStatDisplay(busStatParameter, value);
                }
            }

            // The sum is used only when no non-zero total came from the device. With a reported
            // total of 0 and a sum of 5, the total statistic shows 5 and its Max rises to at least
            // 5.
            if (summed_rx_errs == 0)
            {
                UpdateTotalErrorCounts(summed_tx_rx_errs, ref summed_rx_errs);
            }

            UpdateStateData(tec, rec);
        }

        /// <summary>
        /// Writes the fallback total into the TotalErrsTxRx entry of the view model's
        /// CompleteStatistics. A positive sum replaces rx_total_errors through the ref parameter
        /// and can raise Max. With a sum of 0, Current is set to the value passed in.
        /// </summary>
        private void UpdateTotalErrorCounts(double summed_errors, ref double rx_total_errors)
        {
            IExtendedStatistics extendedStat = canBusStatisticsVm.CompleteStatistics.ExtStats.FirstOrDefault(stat => stat.ParameterId == BusStatsParamId.TotalErrsTxRx);

            if (null == extendedStat)
                return;

            if (summed_errors > 0)
            {
                rx_total_errors = summed_errors;

                if ((Strings.N_A == extendedStat.Max) || (rx_total_errors > System.Convert.ToDouble(extendedStat.Max)))
                {
                    extendedStat.Max = System.Convert.ToString(rx_total_errors);
                }

                extendedStat.Current = System.Convert.ToString(rx_total_errors);
            }

            extendedStat.Current = System.Convert.ToString(rx_total_errors);
        }

        /// <summary>
        /// Climbing is checked before Current is overwritten, so UpdateClimbingStat still sees the
        /// previous pass's reading. Max is only raised by positive values.
        /// </summary>
        private void UpdateStatDisplay(BusStatsParamId param, double value)
        {
            IExtendedStatistics extendedStat = Statistics.ExtStats.FirstOrDefault(stat => stat.ParameterId == param);

            if (value > 0)
            {
                if ((Strings.N_A == extendedStat.Max) || (System.Convert.ToDouble(extendedStat.Max) < value))
                {
                    extendedStat.Max = System.Convert.ToString(value);
                }

                // Update Climbings
                if (extendedStat.ParameterId == BusStatsParamId.TEC ||
                   extendedStat.ParameterId == BusStatsParamId.REC ||
                   extendedStat.ParameterId == BusStatsParamId.TotalErrsTxRx)
                {
                    UpdateClimbingStat(value, extendedStat);
                }
            }
            extendedStat.Current = System.Convert.ToString(value);
        }

        /// <summary>
        /// Sets the climbing flag while the new value exceeds a non-zero previous Current. The
        /// start time is recorded only on the first rising pass and the latest time on each one.
        /// Example: Current 4 then value 6 starts climbing, and a following 6 clears the flag; a
        /// previous Current of 0 never starts it.
        /// </summary>
        private static void UpdateClimbingStat(double value, IExtendedStatistics extendedStat)
        {
            if (double.Parse(extendedStat.Current) < value && double.Parse(extendedStat.Current) != 0)
            {
                if (!extendedStat.StatisticClimbing)
                {
                    extendedStat.StatisticClimbing = true;
                    extendedStat.StartClimbingTimestamp = System.DateTime.Now.ToString("HH:mm:ss.ff");
                }
                extendedStat.CurrentClimbingTimestamp = System.DateTime.Now.ToString("HH:mm:ss.ff");
            }
            else
            {
                extendedStat.StatisticClimbing = false;
            }
        }

        /// <summary>
        /// Compared with raw TEC and REC counts: 0x60 is 96 and 0x80 is 128, the CAN error-warning
        /// and error-passive limits.
        /// </summary>
        private enum ChipStates
        {
            NORMAL        = 0x0000,
            ERROR_ACTIVE  = 0x0001,
            WARNING       = 0x0060,
            ERROR_PASSIVE = 0x0080,
            BUSOFF        = 0x0100
        };

        /// <summary>
        /// Any non-zero count makes the chip state error active. 96 or more in either counter sets
        /// the CAN status to warning, and 128 or more also makes the chip state error passive.
        /// Example: TEC 100, REC 0 gives error active and warning; TEC 130 gives error passive and
        /// warning; both 0 give normal twice.
        /// </summary>
        private void UpdateStateData(uint tec, uint rec)
        {
            string      state       = Strings.Normal;
            string      canStatus   = Strings.Normal;
            if (tec > 0 || rec > 0)
            {
                state = Strings.ErrorActive;

                if (tec >= (uint)ChipStates.WARNING || rec >= (uint)ChipStates.WARNING)
                {
                    canStatus = Strings.Warning;
                
                    if (tec >= (uint)ChipStates.ERROR_PASSIVE || rec >= (uint)ChipStates.ERROR_PASSIVE)
                    {
                        state = Strings.ErrorPassive;
                    }
                }
            }

            IExtendedStatistics statusState = Statistics.ExtStats.FirstOrDefault(stat => stat.ParameterId == BusStatsParamId.ChipCanStatus);
            if (statusState != null)
            {
                statusState.Current = state;
            }

            statusState = Statistics.ExtStats.FirstOrDefault(stat => stat.ParameterId == BusStatsParamId.CanStatus);
            if (statusState != null)
            {
                statusState.Current = canStatus;
            }

        }

        /// <summary>
        /// Does nothing while disconnected. Otherwise it asks the device to clear the clearable
        /// counters. Only for return codes 0 and 148 does it clear the additional list and reset
        /// every extended statistic under the Statistics lock, then republish to the view model;
        /// any other code leaves the statistics as they are.
        /// </summary>
        private void ClearData()
        {
            if (!rp1210Service.IsConnected) { return; }

            short retVal = rp1210Service.ClearBusStats(clientId, Statistics.clearableConfigs);
            switch (retVal)
            {
                case 0:
                case 148:
                    lock (Statistics)
                    {
                        // On a userReset we also want to clear the threads internal memory
                        rp1210Service.ClearBusStats(clientId, Statistics.addlClearableConfigs);

                        // Clear all the Extended Stats for each variable
                        foreach (IExtendedStatistics extendedStatistic in Statistics.ExtStats)
                        {
                            extendedStatistic.ResetData();
                        }
                    }

                    canBusStatisticsVm.UpdateStatistics(Statistics);
                    break;
                default:
                    break;
            }
        }

        #endregion
    }
}
