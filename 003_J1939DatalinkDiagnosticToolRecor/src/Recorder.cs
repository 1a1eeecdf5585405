/*
 * Holds the modules and bus statistics of a live recording in lists exposed through Modules and
 * BusStatistics, and writes them with SnapshotWriter. Start creates a writer on RecordingName and
 * writes the header at once. Stop then writes the end time and all collected data on a thread-pool
 * task, clears both lists and disposes the writer, so Stop expects an earlier Start. Save writes
 * the same sections to any path with its own writer and leaves the recording state alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace J1939DatalinkDiagnosticTool.Recording
{
    public class Recorder : IDisposable
    {
        private List<SnapshotModule> modules;
        private List<SnapshotBusStatistics> busStatistics;
        /// <summary>
        /// Environment.TickCount values in milliseconds, taken at Start and at Stop.
        /// </summary>
        private int startTicks;
        private int endTicks;
        private SnapshotWriter writer;

        /// <summary>
        /// To hold the requestor for the notification status
        /// </summary>
        public EventHandler<StringEventArgs> WriteDataStatusChanged;

        public Recorder()
        {
            this.modules = new List<SnapshotModule>();
            this.busStatistics = new List<SnapshotBusStatistics>();
        }

		public SnapshotHeader Header { get; set; }
		public int MaxRecordingLength { get; set; }
		public int MaxRecordingSize { get; set; }
		public List<SnapshotModule> Modules
		{
			get { return modules; }
		}
		public List<SnapshotBusStatistics> BusStatistics
		{
			get { return busStatistics; }
		}
		public bool Recording { get; private set; }
		/// <summary>
		/// Milliseconds since Start while recording, otherwise from Start to Stop; zero before any
		/// Start.
		/// </summary>
		public int RecordingLength
		{
			get
			{
				if (this.Recording)
					return Environment.TickCount - this.startTicks;
				return this.endTicks - this.startTicks;
			}
		}
		public string RecordingName { get; set; }

		public event SnapshotRecordingStartedEventHandler RecordingStarted;
		public event SnapshotRecordingStoppedEventHandler RecordingStopped;
		public event SnapshotRecordingStoppedEventHandler RecordingStopping;

		/// <summary>
		/// Writes the recording to the given path.
		/// This will notify the requestor for the writing status.
		/// </summary>
		/// <param name="path">Full path to save at</param>
		public void Save(string path)
		{
			// Sections go out in the same order as in Stop: header, modules, bus statistics,
			// module statistics. Unlike Stop, this raises no final empty status.
			using (SnapshotWriter tempWriter = new SnapshotWriter(path))
			{
				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEHEADER));
				tempWriter.WriteHeader(Header);

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEMODULE));
				tempWriter.WriteModules(Modules.ToArray());

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEBUSSTAT));
				tempWriter.WriteCanBusStatistics(BusStatistics);

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEMODSTAT));
				tempWriter.WriteModuleStatistics(Modules.ToArray());
			}
		}

		public async Task Stop()
		{
			// The state change and both events come before any data is written, and the events
			// carry null arguments.
			Recording = false;
			this.endTicks = Environment.TickCount;
			if (this.RecordingStopping != null)
				this.RecordingStopping(this, null);
			if (this.RecordingStopped != null)
				this.RecordingStopped(this, null);

			// The status events inside this task are raised on a thread-pool thread, not the
			// caller's thread.
			await Task.Run(() =>
			{
				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEHEADER));
				this.writer.WriteEndTime(this.Header);

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEMODULE));
				writer.WriteModules(this.Modules);

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEBUSSTAT));
				writer.WriteCanBusStatistics(this.BusStatistics);

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(Strings.S_SAVEMODSTAT));
				writer.WriteModuleStatistics(this.Modules);

				if (this.WriteDataStatusChanged != null)
					this.WriteDataStatusChanged(this, new StringEventArgs(string.Empty));
			});

			// The lists are cleared only after the write completes, so the collected data is gone
			// once Stop returns.
			this.Modules.Clear();
			this.BusStatistics.Clear();
			this.writer.Dispose();
		}

		public void Start()
		{
			Recording = true;
			startTicks = Environment.TickCount;
			this.writer = new SnapshotWriter(this.RecordingName);
			this.writer.WriteHeader(this.Header);
			if (this.RecordingStarted != null)
				this.RecordingStarted(this, null);
		}

		#region IDisposable Members

		public void Dispose()
		{
			// The null-conditional call is needed because the writer exists only after Start.
			this.writer?.Dispose();
		}

		#endregion
	}
}
