/*
 * Holds recording metadata, with ElapsedTime in milliseconds as FormattedElapsedTime shows.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Recording
{
    public class SnapshotHeader
    {
        public SnapshotHeader() { }

        public SnapshotHeader(string sessionName)
        {
            this.SessionName = sessionName;
        }

        public string SessionName { get; internal set; }
        public Version Version { get; set; }
        public string StartRecordTime { get; set; }
        public string StopRecordTime { get; set; }

        public int ElapsedTime { get; set; }

        public string FormattedElapsedTime
        {
            // The hh format drops whole days: 3 723 450 ms gives 01:02:03.45, and 90 000 000 ms
            // (25 hours) gives 01:00:00.00.
            get { return new TimeSpan(ElapsedTime * TimeSpan.TicksPerMillisecond).ToString("hh\\:mm\\:ss\\.ff"); }
        }
    }
}
