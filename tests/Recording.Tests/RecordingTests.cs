/*
 * Round-trips a recording through Recorder, Reader and Player on a temporary file. Record builds
 * one module whose samples are added newest first, plus two statistics for each statistics offset,
 * then stops the recorder and waits for the write. Each test then checks one of three things: the
 * file's text, the Reader's sorted data and totals, or the order in which Player raises its
 * events. Every time is T0 plus a whole number of milliseconds, so PlayerLog can name each event
 * by its offset. Each test instance gets its own file path, which Dispose deletes.
 */
using Dorvodor.Rp1210Api.Ioctl;
using J1939DatalinkDiagnosticTool.Recording;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Recording.Tests
{
    public class RecordingTests : IDisposable
    {
        /// <summary>
        /// Converts millisecond offsets to ticks and back; for example, offset 10 becomes T0 +
        /// 100000 ticks.
        /// </summary>
        private const long Ms = TimeSpan.TicksPerMillisecond;
        /// <summary>
        /// Base time in ticks for every sample and statistic; PlayerLog subtracts it to turn event
        /// times back into millisecond offsets.
        /// </summary>
        private const long T0 = 636000000000000000;
        /// <summary>
        /// A fresh GUID name per test instance (xUnit makes a new instance for each test), so no
        /// two tests write the same file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rec");

        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so this works even if a test
            // never wrote the file.
            File.Delete(this.path);
        }

        /// <summary>
        /// Both timestamps are the given ticks, Min is "0", and Max and Average copy Current, so
        /// entries differ only by time, id and Current.
        /// </summary>
        private static SnapshotBusStatistics Statistic(long ticks, BusStatsParamId id, string current)
        {
            return new SnapshotBusStatistics { SystemTimeTicks = ticks, Timestamp = ticks, ParameterId = id, Statistic = id.ToString(), Current = current, Min = "0", Max = current, Average = current, StartClimbingTimestamp = "", CurrentClimbingTimestamp = "" };
        }

        /// <summary>
        /// Records one module with samples at the given offsets (ms) and a batch of two statistics at
        /// each of the given offsets.
        /// </summary>
        private List<string> Record(long[] moduleOffsets, long[] statisticOffsets)
        {
            var statuses = new List<string>();
            var recorder = new Recorder
            {
                RecordingName = this.path,
                Header = new SnapshotHeader("Session 1") { Version = new Version(1, 2, 3, 4), StartRecordTime = "12/14/2026 10:00:00" },
            };
            // The status event may be raised off the test thread, so adds to the list are locked.
            recorder.WriteDataStatusChanged += (sender, e) => { lock (statuses) statuses.Add(e.DisplayString); };
            recorder.Start();

            var module = new SnapshotModule(0, "Engine #1", 1) { Manufacturer = "Cummins", IndustryGroup = "On-Highway", SerialNumber = 77, ArbitraryAddressCapable = true };
            // Samples are inserted in reverse offset order, so any time order seen later comes
            // from the code under test, not from insertion. Each sample is keyed by its ticks, and
            // its label "00:00:0" + offset gives "00:00:010" for offset 10.
            foreach (long offset in moduleOffsets.Reverse())
                module.ModuleData.Add(T0 + offset * Ms, new SnapshotModuleData(module.Id, (ulong)offset, T0 + offset * Ms, "00:00:0" + offset, true));
            recorder.Modules.Add(module);
            // Each offset adds two statistics with the same timestamp; the player raises these
            // together as one batch.
            foreach (long offset in statisticOffsets)
            {
                recorder.BusStatistics.Add(Statistic(T0 + offset * Ms, BusStatsParamId.ParamGetCanRateTxGoodMsg, "10"));
                recorder.BusStatistics.Add(Statistic(T0 + offset * Ms, BusStatsParamId.ParamGetWheelStartSwitch, "1"));
            }

            // The stop time and elapsed time are set just before Stop, so they reach the header
            // that Stop writes.
            recorder.Header.StopRecordTime = "12/14/2026 10:00:05";
            recorder.Header.ElapsedTime = 5000;
            // Waiting on Stop's task makes the file complete before the caller reads it.
            recorder.Stop().Wait();
            return statuses;
        }

        [Fact]
        public void StopWritesEverySectionAndEndsWithAnEmptyStatus()
        {
            // A longer file already at the path is replaced, not written over from the start.
            File.WriteAllLines(this.path, Enumerable.Repeat("STALE", 10000));
            // Two samples and one statistics batch. The stale file has 10000 lines, so any
            // leftover of it would show up as a STALE line.
            List<string> statuses = Record(new long[] { 0, 10 }, new long[] { 0 });

            string[] lines = File.ReadAllLines(this.path);
            Assert.DoesNotContain("STALE", lines);
            // The header takes the first six lines, with fields joined by '§'; the version is
            // written with a leading 'v'.
            Assert.Equal(new[] { "[HEADER]", "ApplicationVersion§v1.2.3.4", "SessionName§Session 1", "StartTime§12/14/2026 10:00:00", "StopTime§12/14/2026 10:00:05", "ElapsedTime§5000" }, lines.Take(6));
            Assert.Contains("[MODULES]", lines);
            Assert.Contains("0§1§Engine #1§Cummins§On-Highway§77§True§§§0", lines);
            Assert.Contains("[BUS_STATISTICS]", lines);
            Assert.Contains("[MODULE_STATISTICS]", lines);
            // The 10 ms sample row holds its ticks, the module id 256, the offset, the label and
            // the flag.
            Assert.Contains((T0 + 10 * Ms) + "§256§10§00:00:010§True", lines);
            // Five status changes are expected, and the last one is an empty string.
            Assert.Equal(5, statuses.Count);
            Assert.Equal(string.Empty, statuses.Last());
        }

        [Fact]
        public void ReaderReturnsTheHeaderAndLoadsTheDataInTimeOrder()
        {
            // Offsets are given out of order (0, 20, 10 and 10, 0), so the sorted sequences
            // checked below must come from the Reader.
            Record(new long[] { 0, 20, 10 }, new long[] { 10, 0 });

            using (var reader = new Reader())
            {
                // GetHeaderInfo reads the header on its own, before and apart from Load.
                SnapshotHeader header = reader.GetHeaderInfo(this.path);
                Assert.Equal("Session 1", header.SessionName);
                Assert.Equal(new Version(1, 2, 3, 4), header.Version);
                Assert.Equal("12/14/2026 10:00:05", header.StopRecordTime);
                Assert.Equal(5000, header.ElapsedTime);

                reader.Load(this.path).Wait();
                SnapshotModule module = Assert.Single(reader.Modules);
                Assert.Equal(256u, module.Id);
                Assert.Equal("Cummins", module.Manufacturer);
                // Module samples come back in ascending tick order, whatever order they were
                // inserted in.
                Assert.Equal(new[] { T0, T0 + 10 * Ms, T0 + 20 * Ms }, reader.ModulesData.Select(o => o.CurrentDateTimeTicks));
                // Four statistics, two for each time, sorted by time.
                Assert.Equal(new[] { T0, T0, T0 + 10 * Ms, T0 + 10 * Ms }, reader.BusStatistics.Select(o => o.SystemTimeTicks));
                Assert.Contains(reader.BusStatistics, o => o.ParameterId == BusStatsParamId.ParamGetWheelStartSwitch && o.Current == "1");
                // StartTimestamp is the earliest time; RecordingLength is the span to the latest,
                // 20 ms or 200000 ticks.
                Assert.Equal(T0, reader.StartTimestamp);
                Assert.Equal(20 * Ms, reader.RecordingLength);
            }
        }

        [Fact]
        public void LoadWithoutBusStatisticsThrowsMissingData()
        {
            // With no statistics offsets, the file holds one module and one sample but no bus
            // statistics.
            Record(new long[] { 0 }, new long[0]);

            using (var reader = new Reader())
            {
                // Load's task faults, so Wait wraps the FileLoadException in an
                // AggregateException; the message gives a count for each section.
                var error = Assert.Throws<AggregateException>(() => reader.Load(this.path).Wait()).InnerException;
                Assert.IsType<FileLoadException>(error);
                Assert.Contains("Modules: 1", error.Message);
                Assert.Contains("CAN bus statistics: 0", error.Message);
                Assert.Contains("Module statistics: 1", error.Message);
            }
        }

        /// <summary>
        /// Logs player events as short strings: "M" plus the module offset in ms, or "S" plus the
        /// offset and the parameter ids. Stopped is set when the state becomes Stopped and First on
        /// any event, so tests can wait instead of polling.
        /// </summary>
        private class PlayerLog
        {
            public readonly List<string> Events = new List<string>();
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
            public readonly ManualResetEventSlim First = new ManualResetEventSlim();

            public PlayerLog(Player player)
            {
                player.SnapshotModuleUpdated += (sender, e) => Add("M" + (e.Timestamp - T0) / Ms);
                // For example, a batch at T0 + 60 ms with two ids becomes "S60:" followed by the
                // numeric ids, in the order the batch holds them.
                player.SnapshotCanBusStatisticsUpdated += (sender, e) => Add("S" + (e.TimestampTicks - T0) / Ms + ":" + string.Join(",", e.Statistics.Select(o => (uint)o.ParameterId)));
                player.PlaybackStateChanged += (sender, e) => { if (player.PlaybackState == PlayerState.Stopped) Stopped.Set(); };
            }

            private void Add(string text)
            {
                // Handlers run on the player's thread, so each add is locked.
                lock (Events) Events.Add(text);
                First.Set();
            }
        }

        [Fact]
        public void PlayerReplaysInTimeOrderAndStopsAtTheEnd()
        {
            // Samples at 0, 30 and 60 and statistics at 0 and 60, so module and statistics events
            // interleave by time.
            Record(new long[] { 0, 30, 60 }, new long[] { 0, 60 });
            using (var reader = new Reader())
            {
                reader.Load(this.path).Wait();
                {
                    // Not disposed: the player's own timer thread is still leaving Stop when the
                    // Stopped state is raised.
                    var player = new Player(reader);
                    var log = new PlayerLog(player);
                    player.Start();
                    // Waits up to five seconds for playback to reach the end; a timeout fails the
                    // test.
                    Assert.True(log.Stopped.Wait(5000));
                    // The statistics of one time come as one batch, wheel start switch first.
                    Assert.Equal(new[] { "M0", "S0:80,2", "M30", "M60", "S60:80,2" }, log.Events);
                    Assert.True(player.EndOfRecording);
                }
            }
        }

        [Fact]
        public void PlayerPausesAndResumesFromASeek()
        {
            // Batches 400 ms apart leave time to pause after the first one and before the second.
            Record(new long[] { 0, 400, 800, 1200 }, new long[] { 1200 });
            using (var reader = new Reader())
            {
                reader.Load(this.path).Wait();
                {
                    // Not disposed: the player's own timer thread is still leaving Stop when the
                    // Stopped state is raised.
                    var player = new Player(reader);
                    var log = new PlayerLog(player);
                    player.Start();
                    Assert.True(log.First.Wait(2000));
                    // 100 ms after M0 is well before the 400 ms batch, so the pause lands between
                    // batches.
                    Thread.Sleep(100);
                    player.Pause();
                    Assert.Equal(PlayerState.Paused, player.PlaybackState);
                    // Half a second while paused passes the 400 ms mark, yet no new event arrives.
                    Thread.Sleep(500);
                    Assert.Equal(new[] { "M0" }, log.Events);

                    // As PlaybackService resumes: seek, then resume; 400 ms is passed over.
                    player.CurrentTimestamp = T0 + 600 * Ms;
                    // Seeking to 600 ms moves to the next batch time at or after it, which is 800
                    // ms.
                    Assert.Equal(T0 + 800 * Ms, player.CurrentTimestamp);
                    player.Resume();
                    Assert.True(log.Stopped.Wait(5000));
                    Assert.Equal(new[] { "M0", "M800", "M1200", "S1200:80,2" }, log.Events);

                    // Paused while its own callback is raising the 400 ms batch, a second player
                    // stays paused; resumed with no seek, it goes on from the next batch.
                    var second = new Player(reader);
                    var secondLog = new PlayerLog(second);
                    // Multicast handlers run in subscription order, so PlayerLog logs M400 before
                    // this handler pauses.
                    second.SnapshotModuleUpdated += (sender, e) => { if (e.Timestamp == T0 + 400 * Ms) second.Pause(); };
                    second.Start();
                    // One second is well past the 400 ms gap to the next batch, so an empty gap
                    // shows that the pause held.
                    Thread.Sleep(1000);
                    Assert.Equal(new[] { "M0", "M400" }, secondLog.Events);
                    second.Resume();
                    Assert.True(secondLog.Stopped.Wait(5000));
                    Assert.Equal(new[] { "M0", "M400", "M800", "M1200", "S1200:80,2" }, secondLog.Events);

                    // Paused, moved to the last batch and resumed, a third player stops.
                    var third = new Player(reader);
                    var thirdLog = new PlayerLog(third);
                    third.Start();
                    Assert.True(thirdLog.First.Wait(2000));
                    Thread.Sleep(100);
                    third.Pause();
                    // The seek lands exactly on the last batch time; resuming plays that batch and
                    // then stops.
                    third.CurrentTimestamp = T0 + 1200 * Ms;
                    third.Resume();
                    Assert.True(thirdLog.Stopped.Wait(5000));
                }
            }
        }
    }
}
