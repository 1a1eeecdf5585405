/*
 * Replays a recorded snapshot file through a Reader, which loads the data, and a Player, which
 * steps through it. The Player's module and CAN bus statistic updates are raised again to this
 * service's own listeners. Start must run first: it replaces any earlier reader and player, loads
 * the file asynchronously and begins playback. Timestamps are handled as TimeSpan ticks, and
 * ResumeTimestamp is the seek point that Pause captures, ChangeCurrentTimestamp moves and Resume
 * applies. A 100 ms timer, switched on and off as the player's state changes, reports the current
 * position to listeners while playing.
 */
using GalaSoft.MvvmLight.Messaging;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using System;
using System.Collections.Generic;
using System.Timers;

namespace J1939DatalinkDiagnosticTool.Services
{
    public class PlaybackService : IPlaybackService
    {
        /// <summary>
        /// Each tick raises PlaybackTimerTick, so the position is reported about ten times a
        /// second.
        /// </summary>
        private const double PlaybackTimerIntervalMs = 100.0;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so PlaybackTimerTick
        /// handlers run off the UI thread.
        /// </summary>
        private readonly System.Timers.Timer playbackTimer;
        private Reader snapshotReader;
        private Player snapshotPlayer;
        private long pausedTimestamp;
        private long resumeTimestamp;
        private long resumeTickCount;
        private long lastTimeStamp;
        private long currentTimeStamp;

        public PlaybackService()
        {
            this.playbackTimer = new System.Timers.Timer(PlaybackTimerIntervalMs);
            this.playbackTimer.Elapsed += this.OnPlaybackTimerElapsed;
        }

        public event EventHandler PlaybackStateChanged;

        public event EventHandler<SnapshotModuleDataUpdatedEventArgs> ModuleUpdated;

        public event EventHandler<SnapshotCanBusStatisticsUpdatedEventArgs> CanBusStatisticUpdated;

        public event EventHandler<PlaybackTimerEventArgs> PlaybackTimerTick;

        public event EventHandler PlaybackStarted;

        public event EventHandler<StringEventArgs> LoadStatusChanged;

        /// <summary>
        /// InPlaybackMode and IsRunning give the same result: a player exists and its state is not
        /// NotAvailable.
        /// </summary>
        public bool InPlaybackMode => this.snapshotPlayer != null && this.snapshotPlayer.PlaybackState != PlayerState.NotAvailable;

        public bool IsPlaying => this.snapshotPlayer != null && this.snapshotPlayer.PlaybackState == PlayerState.Playing;

        public bool IsPaused => this.snapshotPlayer != null && this.snapshotPlayer.PlaybackState == PlayerState.Paused;

        public bool IsStopped => this.snapshotPlayer != null && this.snapshotPlayer.PlaybackState == PlayerState.Stopped;

        public bool IsRunning
        {
            get
            {
                if (this.snapshotPlayer == null)
                {
                    return false;
                }

                return this.snapshotPlayer.PlaybackState != PlayerState.NotAvailable;
            }
        }

        public long StartTimestamp
        {
            get
            {
                if (this.snapshotReader == null)
                {
                    return 0;
                }

                return this.snapshotReader.StartTimestamp;
            }
        }

        public long EndTimestamp
        {
            get
            {
                if (this.snapshotReader == null)
                {
                    return 0;
                }

                // The end is the recording's start plus its length; with no reader both ends read
                // 0.
                return this.snapshotReader.StartTimestamp + this.snapshotReader.RecordingLength;
            }
        }

        /// <summary>
        /// Each read also moves the previous value into lastTimeStamp and stores the new one. The
        /// player's position is capped at EndTimestamp, and with no player it reads 0.
        /// </summary>
        public long CurrentTimestamp
        {
            get
            {
                this.lastTimeStamp = this.currentTimeStamp;
                long currentTime = this.snapshotPlayer != null ? this.snapshotPlayer.CurrentTimestamp : 0;
                this.currentTimeStamp = Math.Min(currentTime, this.EndTimestamp);
                return Math.Min(currentTime, this.EndTimestamp);
            }

            private set
            {
                // Assigning does not move the player; it only recomputes resumeTickCount from
                // ResumeTimestamp, the current Environment.TickCount and the value, or sets it to
                // 0 when no player exists.
                this.resumeTickCount = this.snapshotPlayer != null ? this.ResumeTimestamp + Environment.TickCount - value : 0;
            }
        }

        public List<SnapshotBusStatistics> BusStatistics
        {
            get
            {
                return this.snapshotReader?.BusStatistics;
            }
        }

        public List<SnapshotModule> Modules
        {
            get
            {
                return this.snapshotReader?.Modules;
            }
        }

        public List<SnapshotModuleData> ModulesData
        {
            get
            {
                return this.snapshotReader?.ModulesData;
            }
        }

        public long ResumeTimestamp
        {
            get
            {
                // Clamps the seek point to the recording. Example: with start 1,000 and end 5,000,
                // a stored 6,000 reads as 5,000 and a stored 200 as 1,000. With no reader both
                // bounds are 0, so any stored value reads as 0.
                if (this.resumeTimestamp < this.StartTimestamp)
                {
                    return this.StartTimestamp;
                }
                else if (this.resumeTimestamp > this.EndTimestamp)
                {
                    return this.EndTimestamp;
                }

                return this.resumeTimestamp;
            }

            set
            {
                this.resumeTimestamp = value;
            }
        }

        public long TotalPlaybackTimeInSeconds
        {
            get
            {
                var timestamp = this.EndTimestamp - this.StartTimestamp;

                timestamp = Math.Max(timestamp, 0);

                // TimeSpan(long) takes ticks of 100 ns, so a span of 600,000,000 ticks gives 60
                // seconds; the cast drops fractional seconds.
                TimeSpan timeSpan = new TimeSpan(timestamp);

                return (long)timeSpan.TotalSeconds;
            }
        }

        public long ElapsedTimeInSeconds
        {
            get
            {
                var timestamp = this.CurrentTimestamp - this.StartTimestamp;

                timestamp = Math.Max(timestamp, 0);

                TimeSpan timeSpan = new TimeSpan(timestamp);

                return (long)timeSpan.TotalSeconds;
            }

            // Seconds become milliseconds here and ticks in ChangeCurrentTimestamp. For example, 5
            // s gives 5,000 ms, and then 50,000,000 ticks are added to StartTimestamp as the new
            // seek point.
            set { this.ChangeCurrentTimestamp(value * 1000.0); }
        }

        public async System.Threading.Tasks.Task Start(string recordingFile)
        {
            if (this.snapshotPlayer != null)
            {
                // The old player is disposed and dropped, so during loading, or after a failed
                // load, the service reports no playback and the timer stops querying it.
                this.snapshotPlayer.Dispose();
                this.snapshotPlayer = null;
                this.playbackTimer.Enabled = false;
            }

            if (this.snapshotReader != null)
            {
                // Disposing and dropping the reader makes the reader-backed properties read 0 or
                // null until the new file has loaded.
                this.snapshotReader.Dispose();
                this.snapshotReader = null;
            }

            this.snapshotReader = new Reader();
            // Subscribed before Load, so status messages raised while loading reach
            // LoadStatusChanged.
            this.snapshotReader.LoadDataStatusChanged += this.OnLoadDataStatusChanged;
            await this.snapshotReader.Load(recordingFile);
            
            // The player is built on the loaded reader only after Load completes; if Load throws,
            // no player is created.
            this.snapshotPlayer = new Player(this.snapshotReader);
            // PlaybackStarted is raised before the player's events are subscribed and before it
            // starts.
            this.PlaybackStarted?.Invoke(this, EventArgs.Empty);

            this.snapshotPlayer.PlaybackStateChanged += this.SnapshotPlayer_PlaybackStateChanged;
            this.snapshotPlayer.SnapshotModuleUpdated += this.SnapshotPlayer_SnapshotModuleUpdated;
            this.snapshotPlayer.SnapshotCanBusStatisticsUpdated += this.SnapshotPlayer_SnapshotCanBusStatisticUpdated;
            // Playback begins at the start of the recording.
            this.ResumeTimestamp = this.StartTimestamp;
            this.snapshotPlayer.Start();
            this.resumeTickCount = Environment.TickCount;
            // Sends the HideBusyMessage notification through the MVVM Light Messenger once
            // playback has begun.
            Messenger.Default.Send(string.Empty, new GalaSoft.MvvmLight.Messaging.NotificationMessage(NotificationTokens.HideBusyMessage));
        }

        public void Stop()
        {
            if (this.snapshotPlayer != null)
            {
                this.snapshotPlayer.Stop();
            }
        }

        /// <summary>
        /// Exits the player and resets the seek state, but keeps the player object. The reader is
        /// disposed and dropped, so the start and end timestamps read 0 afterwards.
        /// </summary>
        public void Exit()
        {
            if (this.snapshotPlayer != null)
            {
                this.snapshotPlayer.Exit();
                this.ResumeTimestamp = 0;
                this.pausedTimestamp = 0;
                this.CurrentTimestamp = 0;
            }

            if (this.snapshotReader != null)
            {
                this.snapshotReader.Dispose();
                this.snapshotReader = null;
            }
        }

        public void Pause()
        {
            if (this.snapshotPlayer == null)
            {
                return;
            }

            this.snapshotPlayer.Pause();
            // The paused position becomes the seek point, which ChangeCurrentTimestamp may move
            // before Resume.
            this.ResumeTimestamp = this.CurrentTimestamp;
            this.pausedTimestamp = this.ResumeTimestamp;
        }

        public void Resume()
        {
            if (this.snapshotPlayer == null)
            {
                return;
            }

            if (this.IsPaused)
            {
                // The player is moved to the stored point first, so a seek made while paused takes
                // effect on resume.
                this.snapshotPlayer.CurrentTimestamp = this.ResumeTimestamp;
                this.snapshotPlayer.Resume();
            }
            else if (this.IsStopped)
            {
                // A stopped player is started again through Start rather than resumed.
                this.snapshotPlayer.Start();
            }
        }

        public void Restart()
        {
            // Ignored with no player or while playing; otherwise restarts from the recording's
            // start. PlaybackStarted is raised here with a null sender and null arguments.
            if (this.snapshotPlayer == null || this.IsPlaying)
            {
                return;
            }

            this.PlaybackStarted?.Invoke(null, null);

            this.ResumeTimestamp = this.StartTimestamp;
            this.snapshotPlayer.Start();
            this.resumeTickCount = Environment.TickCount;
        }

        public void ChangeCurrentTimestamp(double millisecondsFromStart)
        {
            if (this.snapshotPlayer == null)
            {
                return;
            }

            // Only records the seek point; the player moves to it on the next Resume from pause.
            // Example: 2,500 ms becomes 25,000,000 ticks after StartTimestamp.
            this.ResumeTimestamp = this.StartTimestamp + TimeSpan.FromMilliseconds(millisecondsFromStart).Ticks;
        }

        private void SnapshotPlayer_PlaybackStateChanged(object sender, EventArgs e)
        {
            // Each player state change first updates the timer and then passes the change on.
            this.ManageTimer();

            this.PlaybackStateChanged?.Invoke(this, e);
        }

        private void SnapshotPlayer_SnapshotModuleUpdated(object sender, SnapshotModuleDataUpdatedEventArgs e)
        {
            this.ModuleUpdated?.Invoke(this, e);
        }

        private void SnapshotPlayer_SnapshotCanBusStatisticUpdated(object sender, SnapshotCanBusStatisticsUpdatedEventArgs e)
        {
            this.CanBusStatisticUpdated?.Invoke(this, e);
        }

        private void OnPlaybackTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.PlaybackTimerTick?.Invoke(this, new PlaybackTimerEventArgs(this.CurrentTimestamp));
        }

        private void OnLoadDataStatusChanged(object sender, StringEventArgs e)
        {
            this.LoadStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// While playing, the timer is switched on if it was off. In any state other than playing
        /// or paused, the seek point moves to the end of the recording. The timer is then switched
        /// off, so no ticks arrive while paused or stopped.
        /// </summary>
        private void ManageTimer()
        {
            if (this.IsPlaying)
            {
                if (!this.playbackTimer.Enabled)
                {
                    this.resumeTickCount = this.StartTimestamp;
                    this.playbackTimer.Enabled = true;
                }
            }
            else
            {
                if (!this.IsPaused)
                {
                    this.ResumeTimestamp = this.EndTimestamp;
                }

                this.playbackTimer.Enabled = false;
            }
        }
    }
}
