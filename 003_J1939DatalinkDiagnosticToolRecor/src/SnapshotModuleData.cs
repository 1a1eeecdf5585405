/*
 * Defines one timing sample of a recorded module, the arguments that carry a sample with a
 * timestamp, and the handler delegates for the recording's update, start and stop notifications.
 * Samples are plain settable objects; SnapshotModule.UpdateTimeStampItems copies IsCommunicating,
 * MessageTimeStampDelta and LastTimeStamp from one into the module.
 */
using System;

namespace J1939DatalinkDiagnosticTool.Recording
{
    /// <summary>
    /// One sample of a module's message timing.
    /// </summary>
    public class SnapshotModuleData
    {
        /// <summary>
        /// Leaves every property at its default (0, null, false) for callers that set them one at a
        /// time.
        /// </summary>
        public SnapshotModuleData() { }

        public SnapshotModuleData(uint moduleId, ulong messageTimeStampDelta, long currentDateTimeTicks, string lastTimeStamp, bool isCommunicating)
        {
            this.ModuleId = moduleId;
            this.MessageTimeStampDelta = messageTimeStampDelta;
            this.CurrentDateTimeTicks = currentDateTimeTicks;
            this.LastTimeStamp = lastTimeStamp;
            this.IsCommunicating = isCommunicating;
        }

        public uint ModuleId { get; set; }
        public ulong MessageTimeStampDelta { get; set; }
        public string LastTimeStamp { get; set; }
        /// <summary>
        /// Ticks of a DateTime, the same kind of long that keys SnapshotModule.ModuleData;
        /// UpdateTimeStampItems does not copy it.
        /// </summary>
        public long CurrentDateTimeTicks { get; set; }
        public bool IsCommunicating { get; set; }
    }

    public class SnapshotModuleDataUpdatedEventArgs : EventArgs
    {
        public SnapshotModuleDataUpdatedEventArgs(long timestamp, SnapshotModuleData module)
        {
            // Stored apart from Module.CurrentDateTimeTicks; the constructor does not make the two
            // agree.
            this.Timestamp = timestamp;
            this.Module = module;
        }

        public long Timestamp { get; private set; }
        public SnapshotModuleData Module { get; private set; }
    }

    public class SnapshotRecordingStartedEventArgs : EventArgs { }

    public class SnapshotRecordingStoppedEventArgs : EventArgs { }

    public delegate void SnapshotModuleDataUpdatedEventHandler(object sender, SnapshotModuleDataUpdatedEventArgs e);
    public delegate void SnapshotCanBusStatisticsUpdatedEventHandler(object sender, SnapshotCanBusStatisticsUpdatedEventArgs e);
    public delegate void SnapshotRecordingStartedEventHandler(object sender, SnapshotRecordingStartedEventArgs e);
    public delegate void SnapshotRecordingStoppedEventHandler(object sender, SnapshotRecordingStoppedEventArgs e);
}
