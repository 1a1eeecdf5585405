/*
 * Replays a loaded recording in real time from the Reader's two tick-sorted lists, module data and
 * bus statistics. A one-shot System.Threading.Timer drives TimerCallback. Each callback raises
 * every entry whose tick equals currentTimestamp, finds the next tick in either list, and re-arms
 * itself for that gap in milliseconds, less its own run time. Two indices mark the first entry not
 * yet raised in each list, while currentTimestamp and previousTimestamp hold the pending tick and
 * the last raised tick. Start from None or Stopped rewinds to the earliest entry, Pause keeps the
 * position for Resume, and playback stops itself once both indices reach the ends.
 */
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace J1939DatalinkDiagnosticTool.Recording
{
    public class Player : IDisposable
    {
        /// <summary>
        /// The reader's lists are read in place on every tick, so they must stay sorted by tick and
        /// unchanged while playing.
        /// </summary>
        private Reader reader;
        private Timer timer;
        /// <summary>
        /// Earliest tick of the recording, set only by the rewinding branch of Start and cleared by
        /// Exit.
        /// </summary>
        private long startTimestamp;
        /// <summary>
        /// Tick of the batch the next callback will raise; after a seek that finds no later entry
        /// it holds long.MaxValue.
        /// </summary>
        private long currentTimestamp;
        /// <summary>
        /// Tick of the batch raised last, or the seek point; RestartTimer waits the gap from this
        /// value to currentTimestamp.
        /// </summary>
        private long previousTimestamp;
        /// <summary>
        /// Position of the first module entry not yet raised; it equals the list count once that
        /// list is used up, which EndOfRecording tests.
        /// </summary>
        private int modulesDataIndex;
        /// <summary>
        /// Same role as modulesDataIndex, for the bus statistics list.
        /// </summary>
        private int busStatisticsIndex;
        private PlayerState state;

        /// <summary>
        /// Rejects a reader with no RecordingName, so Load must have been called on it first.
        /// </summary>
        public Player(Reader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            if (string.IsNullOrEmpty(reader.RecordingName))
                throw new ArgumentException("A recording must be loaded");

            this.reader = reader;
            this.state = PlayerState.None;
            // The timer is created disarmed; it only fires once Start or Resume arms it, and every
            // callback while playing re-arms it as a one-shot.
            this.timer = new Timer(new TimerCallback(TimerCallback), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Reading gives the tick of the next batch, not necessarily the value that was set,
        /// because setting treats the value as already played. With ticks 100, 200 and 300, setting
        /// 200 leaves currentTimestamp at 300. The state is left as it is; only Start and Resume
        /// re-arm the timer.
        /// </summary>
        public long CurrentTimestamp
        {
            get { return this.currentTimestamp; }
            set
            {
                // Disarming first keeps a scheduled callback from firing while the indices are
                // being moved.
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                this.previousTimestamp = value;
                AdjustIndicesToNewCurrentTime();
            }
        }
        /// <summary>
        /// Raises PlaybackStateChanged only on a real change. When playback ends, the change comes
        /// from Stop inside TimerCallback, so handlers then run on the timer's thread-pool thread.
        /// </summary>
        public PlayerState PlaybackState
        {
            get { return this.state; }
            private set
            {
                if (this.state != value)
                {
                    this.state = value;
                    if (this.PlaybackStateChanged != null)
                        this.PlaybackStateChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// True only when both lists are fully raised; with both lists empty it is already true
        /// before playback starts.
        /// </summary>
        public bool EndOfRecording
        {
            get { return this.busStatisticsIndex == reader.BusStatistics.Count && this.modulesDataIndex == reader.ModulesData.Count; }
        }

        /// <summary>
        /// Only acts while Playing; the indices and both timestamps are kept so Resume continues
        /// from the same batch.
        /// </summary>
        public void Pause()
        {
            if (this.PlaybackState == PlayerState.Playing)
            {
                PlaybackState = PlayerState.Paused;
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// From None or Stopped this rewinds to the earliest entry. From Paused or Playing it keeps
        /// the position and fires at once, instead of waiting the gap as Resume does.
        /// </summary>
        public void Start()
        {
            // INFO: To always start the playback from beginning of recording
            if (this.PlaybackState == PlayerState.Stopped || this.PlaybackState == PlayerState.None)
            {
                this.startTimestamp = GetStartTimestamp();
                this.currentTimestamp = this.startTimestamp;
                this.previousTimestamp = this.startTimestamp;
                this.modulesDataIndex = 0;
                this.busStatisticsIndex = 0;
            }

            PlaybackState = PlayerState.Playing;
            // A due time of 0 raises the batch at currentTimestamp immediately, so playback begins
            // without a delay.
            this.timer.Change(0, Timeout.Infinite);
        }

        /// <summary>
        /// Acts only when Stopped, so it does nothing from None or Paused. It seeks past timestamp
        /// and waits the real gap to the next entry: a timestamp of 1 000 000 ticks (100 ms) with
        /// the next entry at 1 500 000 (150 ms) arms the timer for 50 ms.
        /// </summary>
        public void Start(long timestamp)
        {
            if (this.PlaybackState == PlayerState.Stopped)
            {
                CurrentTimestamp = timestamp;
                PlaybackState = PlayerState.Playing;
                RestartTimer();
            }
        }

        public void Stop()
        {
            if (this.PlaybackState != PlayerState.Stopped)
            {
                PlaybackState = PlayerState.Stopped;
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Raises up to two state changes, first to Stopped and then to None. The indices are left
        /// as they are; the next Start resets them along with the timestamps.
        /// </summary>
        public void Exit()
        {
            Stop();

            // INFO: Set default values to timestamp.
            this.startTimestamp = 0;
            this.currentTimestamp = 0;
            this.PlaybackState = PlayerState.None;
        }

        /// <summary>
        /// Waits the whole gap from previousTimestamp to currentTimestamp again, not only what
        /// remained when Pause was called, because the timer's elapsed time is not kept.
        /// </summary>
        public void Resume()
        {
            if (this.PlaybackState == PlayerState.Paused)
            {
                PlaybackState = PlayerState.Playing;
                RestartTimer();
            }
        }

        public event EventHandler PlaybackStateChanged;
        public event SnapshotCanBusStatisticsUpdatedEventHandler SnapshotCanBusStatisticsUpdated;
        public event SnapshotModuleDataUpdatedEventHandler SnapshotModuleUpdated;

        #region Private Methods

        /// <summary>
        /// Relies on both lists being sorted, so each list's first entry is its earliest; gives
        /// long.MaxValue when both lists are empty.
        /// </summary>
        private long GetStartTimestamp()
        {
            long tempStartTimestamp = long.MaxValue;
            if (reader.ModulesData.Count > 0 && reader.ModulesData[0].CurrentDateTimeTicks < tempStartTimestamp)
                tempStartTimestamp = reader.ModulesData[0].CurrentDateTimeTicks;

            if (reader.BusStatistics.Count > 0 && reader.BusStatistics[0].SystemTimeTicks < tempStartTimestamp)
                tempStartTimestamp = reader.BusStatistics[0].SystemTimeTicks;

            return tempStartTimestamp;
        }

        /// <summary>
        /// Runs on a thread-pool thread from the timer, so every playback event and the final Stop
        /// are raised there.
        /// </summary>
        private void TimerCallback(object state)
        {
            // Environment.TickCount counts milliseconds; it measures how long the event handlers
            // take so that time can come off the next wait.
            int beginTicks = Environment.TickCount;

            // Ends as the smaller of the first unmatched tick in each list; it stays long.MaxValue
            // only when both lists ran out.
            long nextTimestamp = long.MaxValue;

            int index = this.modulesDataIndex;
            // Only entries whose tick equals currentTimestamp exactly are raised, each with its
            // own event; the scan stops at the first later entry and leaves the index on it.
            for (; index < reader.ModulesData.Count; index++)
            {
                SnapshotModuleData moduleData = reader.ModulesData[index];
                if (moduleData.CurrentDateTimeTicks == this.currentTimestamp)
                {
                    // Moving past each raised entry makes the index reach the list count after the
                    // final entry, which EndOfRecording relies on.
                    this.modulesDataIndex = index + 1;
                    if (this.SnapshotModuleUpdated != null)
                        this.SnapshotModuleUpdated(this, new SnapshotModuleDataUpdatedEventArgs(moduleData.CurrentDateTimeTicks, moduleData));
                }
                else
                {
                    nextTimestamp = Math.Min(nextTimestamp, moduleData.CurrentDateTimeTicks);
                    this.modulesDataIndex = index;
                    break;
                }
            }

            // A new list is built per tick and handed to the event, so handlers may keep it.
            List<SnapshotBusStatistics> statistics = new List<SnapshotBusStatistics>();
            for (index = this.busStatisticsIndex; index < reader.BusStatistics.Count; index++)
            {
                SnapshotBusStatistics statistic = reader.BusStatistics[index];
                if (statistic.SystemTimeTicks == this.currentTimestamp)
                {
                    this.busStatisticsIndex = index + 1;
                    statistics.Add(statistic);
                    // Re-sorting after each add keeps the batch in OrderStatistics' priority order
                    // at every step.
                    OrderStatistics(statistics);
                }
                else
                {
                    nextTimestamp = Math.Min(nextTimestamp, statistic.SystemTimeTicks);
                    this.busStatisticsIndex = index;
                    break;
                }
            }
            // The batch is raised once the scan ends, also for the entries at the final timestamp.
            if (statistics.Count > 0 && this.SnapshotCanBusStatisticsUpdated != null)
                this.SnapshotCanBusStatisticsUpdated(this, new SnapshotCanBusStatisticsUpdatedEventArgs(this.currentTimestamp, statistics));

            // INFO: End of recording, stop playback
            if (EndOfRecording)
            {
                Stop();
                return;
            }

            // Each tick value is truncated to whole milliseconds before subtracting. A current
            // tick of 10 000 000 is 1000 ms and a next tick of 10 255 000 is 1025.5, truncated to
            // 1025, which gives 25 ms.
            TimeSpan end = new TimeSpan(nextTimestamp);
            long nextTime = (long)end.TotalMilliseconds;
            TimeSpan start = new TimeSpan(this.currentTimestamp);
            long currentTime = (long)start.TotalMilliseconds;
            long sleepTime = nextTime - currentTime;

            // Resume waits from the batch just raised to the next one.
            this.previousTimestamp = this.currentTimestamp;
            this.currentTimestamp = nextTimestamp;

            int elapsedTicks = Environment.TickCount - beginTicks;
            // Handler time is taken off and the wait is floored at zero, so a 25 ms gap after
            // handlers ran for 30 ms fires at once.
            sleepTime = Math.Max(sleepTime - elapsedTicks, 0);

            this.timer.Change(sleepTime, Timeout.Infinite);
            // Pause or Stop may have come while the batch was raised; they set the state before
            // disarming, so checking it after re-arming leaves the timer disarmed either way.
            if (this.PlaybackState != PlayerState.Playing)
                this.timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// To order the statistics based on statistics importance
        /// </summary>
        /// <param name="statistics"></param>
        private void OrderStatistics(List<SnapshotBusStatistics> statistics)
        {
            // Ranks by parameter in the order of the checks below: wheel start switch first, then
            // datalink status, received good BAM, received good message, aborted TP, bad CRC and
            // bad from ID. Any exception from Sort is caught and the list is left as it stands.
            try
            {
                // To order the statistics based on statistics importance
                statistics.Sort((snapshotBusStatistic1, snapshotBusStatistic2) =>
                {
                    // Get heighest importance to wheel start switch
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetWheelStartSwitch)
                        return -1;
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetWheelStartSwitch)
                        return 1;

                    // Get second heighest importance to Datalink Status
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetCanRateDatalinkStatus)
                        return -1;
                    // Each rank tests the first argument and then the second, so the earlier rank
                    // wins. Comparing bad CRC (first) with datalink status (second) reaches this
                    // check and returns 1, which places datalink status first.
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetCanRateDatalinkStatus)
                        return 1;

                    // Get third heighest importance to Received Good Bam
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetCanRateReceivedGoodBam)
                        return -1;
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetCanRateReceivedGoodBam)
                        return 1;

                    // Get fourth heighest importance to Received Good Msg
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetCanRateReceivedGoodMsg)
                        return -1;
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetCanRateReceivedGoodMsg)
                        return 1;

                    // Get Fifth heighest importance to Aborted Tp
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetCanRateAbortedTp)
                        return -1;
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetCanRateAbortedTp)
                        return 1;

                    // Get Sixth heighest importance to Bad Crc
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetCanRateBadCrc)
                        return -1;
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetCanRateBadCrc)
                        return 1;

                    // Get Seventh heighest importance to Bad From Id
                    if (snapshotBusStatistic1 != null && snapshotBusStatistic1.ParameterId == BusStatsParamId.ParamGetCanRateBadFromId)
                        return -1;
                    if (snapshotBusStatistic2 != null && snapshotBusStatistic2.ParameterId == BusStatsParamId.ParamGetCanRateBadFromId)
                        return 1;
                    // Parameters outside the ranking compare equal, and List.Sort is unstable, so
                    // their relative order within a batch is not kept.
                    return 0;
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Arms the timer for the millisecond gap from previousTimestamp to currentTimestamp, or at
        /// once when no entry is left, so the callback stops the playback.
        /// </summary>
        private void RestartTimer()
        {
            // As in TimerCallback, both ticks are truncated to whole milliseconds first; a
            // previous tick of 2 000 000 (200 ms) and a current tick of 2 500 000 (250 ms) give 50
            // ms.
            TimeSpan previousTimeSpan = new TimeSpan(this.previousTimestamp);
            long previousTimestampInMs = (long)previousTimeSpan.TotalMilliseconds;

            TimeSpan currentTimeSpan = new TimeSpan(this.currentTimestamp);
            long currentTimestampInMs = (long)currentTimeSpan.TotalMilliseconds;

            long diff = currentTimestampInMs - previousTimestampInMs;
            this.timer.Change(EndOfRecording ? 0 : diff, Timeout.Infinite);
        }

        /// <summary>
        /// Scans each list from its start for the first tick strictly after previousTimestamp, so
        /// entries at the seek tick count as already raised. With module ticks 100 and 300 and
        /// statistic ticks 200 and 400, a seek to 150 gives indices 1 and 0 and a currentTimestamp
        /// of 200.
        /// </summary>
        private void AdjustIndicesToNewCurrentTime()
        {
            long nextTimestamp = long.MaxValue;

            // Defaults to the list count, which marks the list as used up when no entry lies after
            // the seek point.
            this.modulesDataIndex = Math.Max(0, reader.ModulesData.Count);
            for (int index = 0; index < reader.ModulesData.Count; index++)
            {
                SnapshotModuleData moduleData = reader.ModulesData[index];
                if (moduleData.CurrentDateTimeTicks > this.previousTimestamp)
                {
                    this.modulesDataIndex = index;
                    nextTimestamp = Math.Min(nextTimestamp, moduleData.CurrentDateTimeTicks);
                    break;
                }
            }

            this.busStatisticsIndex = Math.Max(0, reader.BusStatistics.Count);
            for (int index = 0; index < reader.BusStatistics.Count; index++)
            {
                SnapshotBusStatistics statistic = reader.BusStatistics[index];
                if (statistic.SystemTimeTicks > this.previousTimestamp)
                {
                    this.busStatisticsIndex = index;
                    nextTimestamp = Math.Min(nextTimestamp, statistic.SystemTimeTicks);
                    break;
                }
            }

            // This is long.MaxValue when neither list has a later entry. EndOfRecording is then
            // true, so a following RestartTimer fires at once and the callback stops playback.
            this.currentTimestamp = nextTimestamp;
        }

        #endregion Private Methods

        #region IDisposable Members

        /// <summary>
        /// Only disposes the timer; the state is left unchanged and no PlaybackStateChanged is
        /// raised.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            this.timer.Dispose();
        }

        #endregion IDisposable Members
    }
}
