/*
 * Builds, once in the constructor, the bus statistic rows a display binds to, and sorts each row
 * into MainStats, OtherStats or neither, while every row also goes to ExtStats. The grouped rows
 * come first: total CAN errors and total bus load, each with its hidden children. Then the
 * non-clearable and clearable config arrays supply the remaining rows, skipping ids already added.
 * ACK errors and the chip and warning states come last. AddStatToProperList decides placement from
 * two private id arrays, StatName supplies each label, and ErrorStatsOffset exposes a count kept
 * along the way.
 */
using System.Collections.ObjectModel;
using System.Linq;

using Dorvodor.Rp1210Api.Ioctl;

namespace J1939DatalinkDiagnosticTool.Entities {
    public class BusStatistics
    {
        /// <summary>
        /// Set only in the constructor: the first loop adds one per non-clearable item and the
        /// clearable loop adds further counts. It stays 0 before that and never changes afterwards.
        /// </summary>
        private int errorStatsOffset = 0;
        public int ErrorStatsOffset { get => errorStatsOffset; }

        /// <summary>
        /// Ids whose rows go into MainStats. AddStatToProperList tests this array before
        /// otherStats, so an id listed in both would land only in MainStats.
        /// </summary>
        private readonly BusStatsParamId[] mainStats = new BusStatsParamId[] {
            BusStatsParamId.TOTAL_CAN_ERRORS,
            BusStatsParamId.TRANSMIT_ERROR_COUNT,
            BusStatsParamId.RECEIVE_ERROR_COUNT,
            BusStatsParamId.TOTAL_BUSLOAD,
            BusStatsParamId.RECEIVE_BUSLOAD,
            BusStatsParamId.TRANSMIT_BUSLOAD,
            BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD,
            BusStatsParamId.CAN_HBUS_VOLTS,
            BusStatsParamId.CAN_LBUS_VOLTS
        };

        /// <summary>
        /// Ids whose rows go into OtherStats. An id in neither array, such as STUFF_ERRORS or
        /// CRC_ERRORS, still gets a row, but only in ExtStats.
        /// </summary>
        private readonly BusStatsParamId[] otherStats = {
            BusStatsParamId.WARN_STATE,
            BusStatsParamId.CHIP_STATE,
            BusStatsParamId.ACK_ERRORS,
            BusStatsParamId.BUSOFF_STATE,
            BusStatsParamId.BUSOFF_COUNT,
            BusStatsParamId.WARN_COUNT,
            BusStatsParamId.TRANSMIT_TIMEOUTS,
            BusStatsParamId.RECEIVE_BUFFER_OVERFLOWS,
            BusStatsParamId.SUCCESSFUL_TRANSMITS,
            BusStatsParamId.SUCCESSFUL_RECEIVES
        };

        /// <summary>
        /// Holds the same 21 ids as nonClearableConfigs and clearableConfigs together, in another
        /// order. ACK_ERRORS, WARN_STATE and CHIP_STATE are not among them.
        /// </summary>
        public ConfigItem[] AllConfigItems =
        {
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TOTAL_CAN_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CAN_HBUS_VOLTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CAN_LBUS_VOLTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TOTAL_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.SUCCESSFUL_TRANSMITS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.SUCCESSFUL_RECEIVES },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_ERROR_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_ERROR_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_BUFFER_OVERFLOWS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_TIMEOUTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.STUFF_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.FORMAT_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BIT1_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BIT0_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CRC_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.WARN_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BUSOFF_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BUSOFF_STATE },
        };

        /// <summary>
        /// These six ids are read by SetCanLoadStats and the constructor's first loop. Each one
        /// raises errorStatsOffset, but only the two voltages get their rows from that loop; the
        /// four bus loads already have rows from SetCanLoadStats.
        /// </summary>
        public ConfigItem[] nonClearableConfigs =
        {
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CAN_HBUS_VOLTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CAN_LBUS_VOLTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TOTAL_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD },
        };

        /// <summary>
        /// These fifteen ids are read by SetCanErrorsStats and the second constructor loop. The
        /// loop skips the three error counts SetCanErrorsStats already added and gives each of the
        /// other twelve a visible row, in this order.
        /// </summary>
        public ConfigItem[] clearableConfigs =
        {
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TOTAL_CAN_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.SUCCESSFUL_TRANSMITS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.SUCCESSFUL_RECEIVES },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_ERROR_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_ERROR_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_BUFFER_OVERFLOWS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_TIMEOUTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.STUFF_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.FORMAT_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BIT1_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BIT0_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CRC_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.WARN_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BUSOFF_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BUSOFF_STATE },
        };

        /// <summary>
        /// Kept apart from clearableConfigs, so the constructor gives each id here a visible row
        /// after the clearable loop, with no skip list and no change to errorStatsOffset.
        /// </summary>
        public ConfigItem[] addlClearableConfigs =
        {
            new ConfigItem(){Parameter = (uint)BusStatsParamId.ACK_ERRORS },
        };

        /// <summary>
        /// Same ids in the same order as mainStats, wrapped as ConfigItem.
        /// </summary>
        public ConfigItem[] mainConfigs =
        {
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TOTAL_CAN_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_ERROR_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_ERROR_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TOTAL_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CAN_HBUS_VOLTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CAN_LBUS_VOLTS },
        };

        /// <summary>
        /// Same ids in the same order as otherStats, wrapped as ConfigItem.
        /// </summary>
        public ConfigItem[] otherConfigs =
        {
            new ConfigItem(){Parameter = (uint)BusStatsParamId.WARN_STATE },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.CHIP_STATE },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.ACK_ERRORS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BUSOFF_STATE },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.BUSOFF_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.WARN_COUNT },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.TRANSMIT_TIMEOUTS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.RECEIVE_BUFFER_OVERFLOWS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.SUCCESSFUL_TRANSMITS },
            new ConfigItem(){Parameter = (uint)BusStatsParamId.SUCCESSFUL_RECEIVES },
        };

        /// <summary>
        /// Nine rows in creation order: total CAN errors and its two counts, total bus load and its
        /// three parts, then the two voltages.
        /// </summary>
        public ObservableCollection<IExtendedStatistics> MainStats { get; set; } = new ObservableCollection<IExtendedStatistics>();
        public ObservableCollection<IExtendedStatistics> OtherStats { get; set; } = new ObservableCollection<IExtendedStatistics>();
        /// <summary>
        /// Gets every row the constructor creates, 24 in all, including those also placed in
        /// MainStats or OtherStats. The lists share the same objects, so a change to a row shows in
        /// each list that holds it.
        /// </summary>
        public ObservableCollection<IExtendedStatistics> ExtStats { get; set; } = new ObservableCollection<IExtendedStatistics>();

        public BusStatistics()
        {
            bool hasTransmitErrorCount = false;

            // The grouped rows are made first so each parent precedes its hidden children in the
            // lists. The loops below skip these seven ids; removing a skip case would add a second
            // row for that id.
            SetCanErrorsStats();
            SetCanLoadStats();

            foreach(ConfigItem configItem in this.nonClearableConfigs)
            {
                // Counted before the switch, so the four skipped bus loads count too, leaving the
                // offset at 6 after this loop.
                this.errorStatsOffset++;

                switch((BusStatsParamId)configItem.Parameter)
                {
                    case BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD:
                    case BusStatsParamId.RECEIVE_BUSLOAD:
                    case BusStatsParamId.TOTAL_BUSLOAD:
                    case BusStatsParamId.TRANSMIT_BUSLOAD:
                    break;
                    default:
                        // Only CAN_HBUS_VOLTS and CAN_LBUS_VOLTS reach this branch, and both land
                        // in MainStats.
                        ExtendedStatistics extStat = new ExtendedStatistics(StatName((BusStatsParamId)configItem.Parameter)
                            , (BusStatsParamId)configItem.Parameter) { IsVisible = true };
                        AddStatToProperList((BusStatsParamId)configItem.Parameter, extStat);
                        break;
                }
            }

            foreach (ConfigItem configItem in this.clearableConfigs)
            {
                switch((BusStatsParamId)configItem.Parameter)
                {
                    case BusStatsParamId.RECEIVE_ERROR_COUNT:
                    case BusStatsParamId.TRANSMIT_ERROR_COUNT:
                    case BusStatsParamId.TOTAL_CAN_ERRORS:
                        break;
                    // Twelve ids reach this branch. STUFF, FORMAT, BIT1, BIT0 and CRC errors are
                    // in neither id array and so appear only in ExtStats; the other seven go to
                    // OtherStats.
                    default:
                        ExtendedStatistics extStat = new ExtendedStatistics(
                            StatName((BusStatsParamId)configItem.Parameter)
                            , (BusStatsParamId)configItem.Parameter) { IsVisible = true };

                        if(!hasTransmitErrorCount)
                        {
                            if(configItem.Parameter == (uint)BusStatsParamId.TRANSMIT_ERROR_COUNT)
                            {
                                hasTransmitErrorCount = true;
                            }
                            else
                            {
                                this.errorStatsOffset++;
                            }
                        }

                        AddStatToProperList((BusStatsParamId)configItem.Parameter, extStat);
                        break;
                }

            }

            foreach(var config in addlClearableConfigs)
            {
                BusStatsParamId paramId = (BusStatsParamId)config.Parameter;
                AddStatToProperList(paramId, new ExtendedStatistics(StatName(paramId), paramId) { IsVisible = true });
            }

            // StatName has no case for CHIP_STATE or WARN_STATE and would return N_A, so these two
            // rows take their labels straight from Strings.
            ExtendedStatistics busStateStat = new ExtendedStatistics(Strings.ChipState, BusStatsParamId.CHIP_STATE) { IsVisible = true };
            AddStatToProperList(BusStatsParamId.CHIP_STATE, busStateStat);
            ExtendedStatistics warnStateStat = new ExtendedStatistics(Strings.WarnState, BusStatsParamId.WARN_STATE) { IsVisible = true };
            AddStatToProperList(BusStatsParamId.WARN_STATE, warnStateStat);
        }

        /// <summary>
        /// Creates one row for paramId only when configsToCheck holds it. The caller chooses
        /// visibility and sub-items, and a parent row starts with its sub-items collapsed.
        /// </summary>
        private void AddParameterIdToExtStats(ConfigItem[] configsToCheck, uint paramId, bool isVisible, bool hasSubItems)
        {
            ConfigItem paramItem = configsToCheck.FirstOrDefault((o) => o.Parameter == paramId);

            // The row is built only when the looked-up item carries the requested id.
            if (paramItem.Parameter == paramId)
            {
                ExtendedStatistics extStat = new ExtendedStatistics(StatName((BusStatsParamId)paramItem.Parameter),
                    (BusStatsParamId)paramItem.Parameter) { IsVisible = isVisible, HasSubItems = hasSubItems };
                if (hasSubItems)
                {
                    extStat.SubItemsShown = false;
                }
                AddStatToProperList((BusStatsParamId)paramItem.Parameter, extStat);
            }
        }

        /// <summary>
        /// Routes a row by id: MainStats wins over OtherStats, and ExtStats gets the row either
        /// way. Adding each row once through here keeps the three lists in step.
        /// </summary>
        private void AddStatToProperList(BusStatsParamId parameterId, ExtendedStatistics newStat)
        {
            if (mainStats.Contains(parameterId))
            {
                this.MainStats.Add(newStat);

            }
            else if (otherStats.Contains(parameterId))
            {
                this.OtherStats.Add(newStat);
            }
            this.ExtStats.Add(newStat);
        }

        /// <summary>
        /// Of the four bus loads only the first gets sub-items and is shown, and the other three
        /// start hidden beneath it.
        /// </summary>
        private void SetCanLoadStats()
        {
            AddParameterIdToExtStats(nonClearableConfigs, (uint)BusStatsParamId.TOTAL_BUSLOAD, true, true);
            AddParameterIdToExtStats(nonClearableConfigs, (uint)BusStatsParamId.RECEIVE_BUSLOAD, false, false);
            AddParameterIdToExtStats(nonClearableConfigs, (uint)BusStatsParamId.TRANSMIT_BUSLOAD, false, false);
            AddParameterIdToExtStats(nonClearableConfigs, (uint)BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD, false, false);
        }

        /// <summary>
        /// Does for errors what SetCanLoadStats does for bus load: TOTAL_CAN_ERRORS is the shown
        /// parent with collapsed sub-items, and the transmit and receive error counts start hidden
        /// under it. It reads clearableConfigs, so an id removed from that array gets no row here.
        /// </summary>
        private void SetCanErrorsStats()
        {
            AddParameterIdToExtStats(clearableConfigs, (uint)BusStatsParamId.TOTAL_CAN_ERRORS, true, true);
            AddParameterIdToExtStats(clearableConfigs, (uint)BusStatsParamId.TRANSMIT_ERROR_COUNT, false, false);
            AddParameterIdToExtStats(clearableConfigs, (uint)BusStatsParamId.RECEIVE_ERROR_COUNT, false, false);
        }

        /// <summary>
        /// Maps an id to its display label. Any id without a case, including WARN_STATE and
        /// CHIP_STATE, yields Strings.N_A.
        /// </summary>
        private string StatName(BusStatsParamId stat)
        {
            switch(stat)
            {
                case BusStatsParamId.CAN_HBUS_VOLTS:
                    return Strings.CanHBusVolts;
                case BusStatsParamId.CAN_LBUS_VOLTS:
                    return Strings.CanLBusVolts;
                case BusStatsParamId.TOTAL_BUSLOAD:
                    return Strings.TotalBusload;
                case BusStatsParamId.RECEIVE_BUSLOAD:
                    return Strings.ReceiveBusload;
                case BusStatsParamId.TRANSMIT_BUSLOAD:
                    return Strings.TransmitBusload;
                case BusStatsParamId.CLIENTID_TRANSMIT_BUSLOAD:
                    return Strings.ClientTtransmitBusLoad;
                case BusStatsParamId.TRANSMIT_ERROR_COUNT:
                    return Strings.TransmitErrorCount;
                case BusStatsParamId.RECEIVE_ERROR_COUNT:
                    return Strings.ReceiveErrorCount;
                case BusStatsParamId.RECEIVE_BUFFER_OVERFLOWS:
                    return Strings.ReceiveBufferOverflows;
                case BusStatsParamId.TRANSMIT_TIMEOUTS:
                    return Strings.TransmitTimeouts;
                case BusStatsParamId.TOTAL_CAN_ERRORS:
                    return Strings.TotalCanErrors;
                case BusStatsParamId.STUFF_ERRORS:
                    return Strings.StuffErrors;
                case BusStatsParamId.FORMAT_ERRORS:
                    return Strings.FormatErrors;
                case BusStatsParamId.BIT1_ERRORS:
                    return Strings.Bit1Errors;
                case BusStatsParamId.BIT0_ERRORS:
                    return Strings.Bit0Errors;
                case BusStatsParamId.CRC_ERRORS:
                    return Strings.CrcErrors;
                case BusStatsParamId.SUCCESSFUL_TRANSMITS:
                    return Strings.SuccessfulTransmits;
                case BusStatsParamId.SUCCESSFUL_RECEIVES:
                    return Strings.SuccessfulReceives;
                case BusStatsParamId.WARN_COUNT:
                    return Strings.WarnCount;
                case BusStatsParamId.BUSOFF_COUNT:
                    return Strings.BusoffCount;
                case BusStatsParamId.BUSOFF_STATE:
                    return Strings.BusoffState;
                case BusStatsParamId.ACK_ERRORS:
                    return Strings.AckErrors;
                default:
                    return Strings.N_A;
            }
        }
    }
}
