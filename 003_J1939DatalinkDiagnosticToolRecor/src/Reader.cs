/*
 * Loads a recording text file into a header and three in-memory lists: modules, module data and
 * bus statistics. The file is read line by line, and bracketed lines such as [MODULES] select a
 * section reader. That reader splits each row on SnapshotFactory.kSplitter, drops rows that do not
 * parse, and hands control back at the section's end. Both timed lists are sorted by tick after
 * reading, which Player relies on. Load clears earlier data first, while GetHeaderInfo reads only
 * a file's header into a separate object and leaves the loaded state alone.
 */
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace J1939DatalinkDiagnosticTool.Recording
{
    public class Reader : IDisposable
    {
        private List<SnapshotBusStatistics> busStatistics;
        private List<SnapshotModule> modules;
        private List<SnapshotModuleData> modulesData;
        private SnapshotHeader header;
        /// <summary>
        /// Set by Load before any reading, so it stays set even when Load throws; Player checks it
        /// to confirm that a recording was loaded.
        /// </summary>
        private string recordingName;

        public Reader()
        {
            this.busStatistics = new List<SnapshotBusStatistics>();
            this.modules = new List<SnapshotModule>();
            this.modulesData = new List<SnapshotModuleData>();
            // The header object is kept for the reader's lifetime. Unload resets its fields
            // instead of replacing it, so a Header reference taken earlier stays current.
            this.header = new SnapshotHeader();
        }

        public SnapshotHeader Header
        {
            get
            {
                return header;
            }
        }
        public List<SnapshotBusStatistics> BusStatistics
		{
			get { return busStatistics; }
		}
		public List<SnapshotModule> Modules
		{
			get { return modules; }
		}
		public List<SnapshotModuleData> ModulesData
		{
			get { return modulesData; }
		}
		/// <summary>
		/// The smaller of the first bus statistic's Timestamp and the first module entry's tick;
		/// long.MaxValue when both lists are empty.
		/// </summary>
		public long StartTimestamp
		{
			get 
			{
				long busStatisticTimestamp = long.MaxValue;
				long moduleDataTimestamp = long.MaxValue;
				if (busStatistics.Count != 0)
					busStatisticTimestamp = busStatistics[0].Timestamp;

				if (this.ModulesData.Count != 0)
					moduleDataTimestamp = this.ModulesData[0].CurrentDateTimeTicks;

				return Math.Min(moduleDataTimestamp, busStatisticTimestamp); 
			}
		}
		/// <summary>
		/// The larger of the two spans from first to last entry in each list; bus statistics use
		/// Timestamp, module data use the tick, and an empty list counts as zero. Module data from
		/// 1 000 to 6 000 and bus statistics from 2 000 to 4 000 give 5 000.
		/// </summary>
		public long RecordingLength
		{
			get 
			{
				long busStatisticDuration = 0;
				long moduleDataDuration = 0;
				if (busStatistics.Count != 0)
				{
					long busStatisticStart = busStatistics[0].Timestamp;
					busStatisticDuration = busStatistics[busStatistics.Count - 1].Timestamp - busStatisticStart;
				}
				if (this.ModulesData.Count != 0)
				{
					long moduleDataStart = this.modulesData[0].CurrentDateTimeTicks;
					moduleDataDuration = this.modulesData[this.modulesData.Count - 1].CurrentDateTimeTicks - moduleDataStart;
				}
				
				return Math.Max(busStatisticDuration, moduleDataDuration); 
			}
		}
		public string RecordingName
		{
			get { return recordingName; }
		}

		/// <summary>
		/// Raised synchronously with a status text as each section starts; GetHeaderInfo finishes
		/// with an empty text.
		/// </summary>
		public EventHandler<StringEventArgs> LoadDataStatusChanged { get; set; }

		/// <summary>
		/// Skips lines until [HEADER] and returns as soon as that section is read, so later
		/// sections are never parsed; a file without a [HEADER] line gives an empty header. The
		/// finally block closes the stream and raises the empty status on both paths.
		/// </summary>
		public SnapshotHeader GetHeaderInfo(string filename)
		{
			if (LoadDataStatusChanged != null)
				LoadDataStatusChanged(this, new StringEventArgs(Strings.S_LOADHEADER));
			string line;
			StreamReader sr = null;
			SnapshotHeader returnHeader = new SnapshotHeader();
			try
			{
				sr = new StreamReader(filename);
				while (!sr.EndOfStream)
				{
					line = sr.ReadLine();
					string[] fields = null;
					switch (line)
					{
						case "[HEADER]":
							// ReadHeader starts on the [HEADER] line itself, which is ignored
							// unless it splits into exactly two fields.
							ReadHeader(ref line, sr, returnHeader, ref fields);
							return returnHeader;
						case "[MODULES]":
							break;
						case "[BUS_STATISTICS]":
							break;
					}
				}
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
					sr.Dispose();
				}
				if (LoadDataStatusChanged != null)
					LoadDataStatusChanged(this, new StringEventArgs(string.Empty));
			}
			return returnHeader;
		}

		/// <summary>
		/// Reads key and value pairs until the first empty line or the end of the stream, where
		/// ReadLine returns null. Rows without exactly two fields and unknown keys are ignored, and
		/// an unparsable ElapsedTime leaves that field unchanged.
		/// </summary>
		private static void ReadHeader(ref string line, StreamReader sr, SnapshotHeader returnHeader, ref string[] fields)
		{
			while (!string.IsNullOrEmpty(line))
			{
				fields = line.Split(new[] { SnapshotFactory.kSplitter });
				if (fields.Length == 2)
				{
					switch (fields[0])
					{
						case "SessionName":
							returnHeader.SessionName = fields[1];
							break;
						case "ApplicationVersion":
							returnHeader.Version = RecordVersion(fields[1]);
							break;
						case "StartTime":
							returnHeader.StartRecordTime = fields[1];
							break;
						case "StopTime":
							returnHeader.StopRecordTime = fields[1];
							break;
						case "ElapsedTime":
							int elapsedTime;
							if (int.TryParse(fields[1], out elapsedTime))
							{
								returnHeader.ElapsedTime = elapsedTime;
							}
							break;
					}
				}
				line = sr.ReadLine();
			}
		}

		private static Version RecordVersion(string version)
		{
			Version result;
			if (Version.TryParse(version.TrimStart(new char[] { 'v' }), out result))
			{
				return result;
			}
			else
				return new Version(0, 0, 0, 0);
		}

		public async Task Load(string filename)
		{
			this.Unload();
			this.recordingName = filename;
			StreamReader sr = null;
			Dictionary<uint, SnapshotModule> modulesDictionary = new Dictionary<uint, SnapshotModule>();
			try
			{
				sr = new StreamReader(filename);

				while (!sr.EndOfStream)
				{
					string line = await sr.ReadLineAsync();
					string[] fields = null;
					switch (line)
					{
						case "[HEADER]":
							if (LoadDataStatusChanged != null)
								LoadDataStatusChanged(this, new StringEventArgs(Strings.S_LOADHEADER));
							// Only SessionName and ApplicationVersion are taken here; the start,
							// stop and elapsed times are read only by GetHeaderInfo.
							line = await sr.ReadLineAsync();
							while (!string.IsNullOrEmpty(line))
							{
								fields = line.Split(new[] { SnapshotFactory.kSplitter });
								if (fields.Length == 2)
								{
									switch (fields[0])
									{
										case "SessionName":
											header.SessionName = fields[1];
											break;
										case "ApplicationVersion":
											header.Version = RecordVersion(fields[1]);
											break;
									}
								}
								line = await sr.ReadLineAsync();
							}
							break;
						case "[MODULES]":
							if (LoadDataStatusChanged != null)
								LoadDataStatusChanged(this, new StringEventArgs(Strings.S_LOADMODULES));
							// Each section reader returns the line that ended its section, and the
							// outer loop goes on from the next line, normally the next bracketed
							// header.
							line = await ReadModules(sr, modulesDictionary, fields);

							break;
						case "[BUS_STATISTICS]":
							if (LoadDataStatusChanged != null)
								LoadDataStatusChanged(this, new StringEventArgs(Strings.S_LOADBUSSTAT));
							line = await ReadBusStatistics(sr);
							break;
						case "[MODULE_STATISTICS]":
							if (LoadDataStatusChanged != null)
								LoadDataStatusChanged(this, new StringEventArgs(Strings.S_LOADMODSTAT));
							line = await ReadModuleStatistics(sr);
							break;
					}
				}
			}
			finally
			{
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
			}

			// Data already read stays in the lists when this throws; the message reports the
			// module, bus statistic and module data counts.
			if (busStatistics.Count == 0 || this.ModulesData.Count == 0)
			{
                throw new FileLoadException(string.Format(Strings.S_MISSINGDATA, Environment.NewLine, this.Modules.Count, Environment.NewLine, busStatistics.Count, Environment.NewLine, this.ModulesData.Count));
			}
		}

        private async Task<string> ReadModuleStatistics(StreamReader sr)
        {
            string[] fields = null;
            string line = await sr.ReadLineAsync();
            // A section ends only at a blank line whose next character is '[', or at the end of
            // the stream; other blank lines are skipped. A bracketed line directly after a row is
            // read as a data row, so sections must be separated by a blank line.
            while (!string.IsNullOrEmpty(line) || (string.IsNullOrEmpty(line) && sr.Peek() != '[' && !sr.EndOfStream))
            {
                if (string.IsNullOrEmpty(line))
                {
                    line = await sr.ReadLineAsync();
                    continue;
                }
                try
                {
                    fields = line.Split(new[] { SnapshotFactory.kSplitter });
                    // Two row layouts are accepted. The long one has the tick at 0, the module ID
                    // at 1, the delta at 4, the last time at 6 and the communicating flag at 10.
                    // The five-field one holds tick, ID, delta, last time and flag in that order.
                    // Rows of other lengths are skipped, and a parse exception drops only that
                    // row.
                    if (fields.Length >= 10)
                    {
                        SnapshotModuleData moduleData = new SnapshotModuleData();
                        moduleData.ModuleId = uint.Parse(fields[1]);
                        moduleData.MessageTimeStampDelta = ulong.Parse(fields[4]);
                        moduleData.LastTimeStamp = fields[6];
                        moduleData.CurrentDateTimeTicks = long.Parse(fields[0]);
                        moduleData.IsCommunicating = bool.Parse(fields[10]);
                        this.ModulesData.Add(moduleData);
                    }
                    else if (fields.Length == 5)
                    {
                        SnapshotModuleData moduleData = new SnapshotModuleData();
                        moduleData.ModuleId = uint.Parse(fields[1]);
                        moduleData.MessageTimeStampDelta = ulong.Parse(fields[2]);
                        moduleData.LastTimeStamp = fields[3];
                        moduleData.CurrentDateTimeTicks = long.Parse(fields[0]);
                        moduleData.IsCommunicating = bool.Parse(fields[4]);
                        this.ModulesData.Add(moduleData);
                    }
                }
                catch (Exception)
                {
                }
                line = await sr.ReadLineAsync();
            }
            // Sorted by tick so Player can advance through it with a single index; List.Sort is
            // unstable, so entries with equal ticks may change order.
            this.ModulesData.Sort((moduleData1, moduleData2) =>
            {
                return moduleData1.CurrentDateTimeTicks.CompareTo(moduleData2.CurrentDateTimeTicks);
            });
            return line;
        }

		private async Task<string> ReadBusStatistics(StreamReader sr)
		{
			string[] fields = null;
			string line = await sr.ReadLineAsync();
			// Same section-end rule as in ReadModuleStatistics.
			while (!string.IsNullOrEmpty(line) || (string.IsNullOrEmpty(line) && sr.Peek() != '[' && !sr.EndOfStream))
			{
				if (string.IsNullOrEmpty(line))
				{
					line = await sr.ReadLineAsync();
					continue;
				}
				try
				{
					fields = line.Split(new[] { SnapshotFactory.kSplitter });
					// Rows need at least 11 fields. ParameterId comes from the numeric code in
					// field 2, and every loaded row starts visible.
					if (fields.Length >= 11)
					{
						SnapshotBusStatistics snapshotBusStatistics = new SnapshotBusStatistics();
						snapshotBusStatistics.SystemTimeTicks = long.Parse(fields[0]);
						snapshotBusStatistics.Timestamp = long.Parse(fields[1]);
						// A non-numeric code throws inside ConvertToParameterId, and the catch
						// below drops the whole row.
						snapshotBusStatistics.ParameterId = ConvertToParameterId(fields[2]);
						snapshotBusStatistics.Statistic = fields[3];
						snapshotBusStatistics.Current = fields[4];
						snapshotBusStatistics.Min = fields[5];
						snapshotBusStatistics.Max = fields[6];
						snapshotBusStatistics.Average = fields[7];
						snapshotBusStatistics.StatisticClimbing = bool.Parse(fields[8]);
						snapshotBusStatistics.StartClimbingTimestamp = fields[9];
						snapshotBusStatistics.CurrentClimbingTimestamp = fields[10];
						snapshotBusStatistics.IsVisible = true;
						this.busStatistics.Add(snapshotBusStatistics);
					}
				}
				catch (Exception)
				{
				}
				line = await sr.ReadLineAsync();
			}
			// Sorted by SystemTimeTicks, the tick Player matches against currentTimestamp.
			this.busStatistics.Sort((stat1, stat2) =>
			{
				return stat1.SystemTimeTicks.CompareTo(stat2.SystemTimeTicks);
			});
			return line;
		}

		/// <summary>
		/// Maps codes 1 to 19, 80 to 83, 96 and 97 to parameters, so "19" gives datalink status;
		/// any other number, such as 42, falls back to bus load.
		/// </summary>
		private BusStatsParamId ConvertToParameterId(string parameterIdString)
		{
			switch (uint.Parse(parameterIdString))
			{
				case 1:
					return BusStatsParamId.ParamGetCanRateBusLoad;
				case 2:
					return BusStatsParamId.ParamGetCanRateTxGoodMsg;
				case 3:
					return BusStatsParamId.ParamGetCanRateTxBadMsg;
				case 4:
					return BusStatsParamId.ParamGetCanRateTxGoodBam;
				case 5:
					return BusStatsParamId.ParamGetCanRateTxBadBam;
				case 6:
					return BusStatsParamId.ParamGetCanRateReceivedGoodMsg;
				case 7:
					return BusStatsParamId.ParamGetCanRateReceivedGoodBam;
				case 8:
					return BusStatsParamId.ParamGetCanRateCtsOrRtsWait;
				case 9:
					return BusStatsParamId.ParamGetCanRateConnectionAbortsSent;
				case 10:
					return BusStatsParamId.ParamGetCanRateConnectionAbortsReceived;
				case 11:
					return BusStatsParamId.ParamGetCanRateBadCrc;
				case 12:
					return BusStatsParamId.ParamGetCanRateBadFromId;
				case 13:
					return BusStatsParamId.ParamGetCanRateTxBadToId;
				case 14:
					return BusStatsParamId.ParamGetCanRateImproperSeqNum;
				case 15:
					return BusStatsParamId.ParamGetCanRateImproperLength;
				case 16:
					return BusStatsParamId.ParamGetCanRateDuplicateSeqNum;
				case 17:
					return BusStatsParamId.ParamGetCanRatePduError;
				case 18:
					return BusStatsParamId.ParamGetCanRateAbortedTp;
				case 19:
					return BusStatsParamId.ParamGetCanRateDatalinkStatus;
				case 80:
					return BusStatsParamId.ParamGetWheelStartSwitch;
				case 81:
					return BusStatsParamId.ParamGetSteeringAxle;
				case 82:
					return BusStatsParamId.ParamGetDrivingAxle;
				case 83:
					return BusStatsParamId.ParamGetTag;
				case 96:
					return BusStatsParamId.ParamGetRibCode;
				case 97:
					return BusStatsParamId.ParamGetVoltage;
				default:
					return BusStatsParamId.ParamGetCanRateBusLoad;
			}
		}

		/// <summary>
		/// The fields argument is overwritten before use. Rows of seven or more fields become
		/// modules, and the claim-address fields are read only when a row has at least ten.
		/// </summary>
		private async Task<string> ReadModules(StreamReader sr, Dictionary<uint, SnapshotModule> modulesDictionary, string[] fields)
		{
			string line = await sr.ReadLineAsync();
			// Same section-end rule as in ReadModuleStatistics.
			while (!string.IsNullOrEmpty(line) || (string.IsNullOrEmpty(line) && sr.Peek() != '[' && !sr.EndOfStream))
			{
				if (string.IsNullOrEmpty(line))
				{
					line = await sr.ReadLineAsync();
					continue;
				}
				try
				{
					fields = line.Split(new[] { SnapshotFactory.kSplitter });

					// INFO: handle incomplete / corrupt lines.
					if (fields.Length < 7)
					{
						line = await sr.ReadLineAsync();
						continue;
					}

					SnapshotModule snapshotModule = new SnapshotModule(Convert.ToUInt32(fields[0]), fields[2], Convert.ToUInt32(fields[1]));
					snapshotModule.Manufacturer = fields[3];
					snapshotModule.IndustryGroup = fields[4];
					snapshotModule.SerialNumber = Convert.ToUInt32(fields[5]);
					snapshotModule.ArbitraryAddressCapable = Convert.ToBoolean(fields[6]);
					if (fields.Length >= 10)
					{
						snapshotModule.ClaimAddressFirstTimeStamp = fields[7];
						snapshotModule.ClaimAddressCurrentTimeStamp = fields[8];

						if (header.Version.Major <= 1 &&
							header.Version.Minor <= 0 &&
							header.Version.Build <= 0 &&
							header.Version.Revision <= 17)
						{
							// INFO: This is the case where the code was exporting the time stamp difference in milliseconds as seconds.
							snapshotModule.ClaimAddressTimestampDeltaInSeconds = TimeSpan.FromMilliseconds(Convert.ToUInt32(fields[9])).TotalSeconds;
						}
						else
							snapshotModule.ClaimAddressTimestampDeltaInSeconds = Convert.ToDouble(fields[9]);
					}
					// A second module with the same SourceAddress makes Add throw, so that module
					// is dropped before it reaches Modules; the dictionary serves only this
					// duplicate check.
					modulesDictionary.Add(snapshotModule.SourceAddress, snapshotModule);
					this.Modules.Add(snapshotModule);
				}
				catch (Exception)
				{
				}
				line = await sr.ReadLineAsync();
			}

			return line;
		}

		/// <summary>
		/// Clears the lists in place, so references obtained earlier from BusStatistics, Modules or
		/// ModulesData see the emptied lists.
		/// </summary>
		private void Unload()
		{
			this.recordingName = null;
			this.busStatistics.Clear();
			this.modules.Clear();
			this.modulesData.Clear();
			this.header.SessionName = string.Empty;
			this.header.ElapsedTime = 0;
			this.header.StartRecordTime = string.Empty;
			this.header.StopRecordTime = string.Empty;
			this.header.Version = new Version(0, 0, 0, 0);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Unload();
		}

		#endregion
	}
}
