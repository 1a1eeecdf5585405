/*
 * Hold one recorded bus statistic and the event arguments that carry a batch of them to Player's
 * listeners. Apart from the ticks, the parameter and the climbing flag, values are kept as the
 * text read from the file.
 */
using Dorvodor.Rp1210Api.Ioctl;
using System;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Recording
{
    public class SnapshotBusStatistics
	{
		public long SystemTimeTicks { get; set; }
		public BusStatsParamId ParameterId { get; set; }
		public string Statistic { get; set; }
		public string Current { get; set; }
		public string Min { get; set; }
		public string Max { get; set; }
		public string Average { get; set; }
		public long Timestamp { get; set; }
		public bool StatisticClimbing { get; set; }
		public string StartClimbingTimestamp { get; set; }
		public string CurrentClimbingTimestamp { get; set; }
		public bool IsVisible { get; set; }
		public bool HasSubItems { get; set; }
		public bool? SubItemsShown { get; set; }

		/// <summary>
		/// Copies only the measured values and climbing data; this object's SystemTimeTicks,
		/// ParameterId, Statistic and display flags are kept.
		/// </summary>
		public void Copy(SnapshotBusStatistics statistic)
		{
			this.Current = statistic.Current;
			this.Min = statistic.Min;
			this.Max = statistic.Max;
			this.Average = statistic.Average;
			this.Timestamp = statistic.Timestamp;
			this.StatisticClimbing = statistic.StatisticClimbing;
			this.StartClimbingTimestamp = statistic.StartClimbingTimestamp;
			this.CurrentClimbingTimestamp = statistic.CurrentClimbingTimestamp;
		}
	}

	public class SnapshotCanBusStatisticsUpdatedEventArgs : EventArgs
	{
		public SnapshotCanBusStatisticsUpdatedEventArgs(long timestampTicks, List<SnapshotBusStatistics> statistics)
		{
			// The list is stored as passed, not copied; Player builds a new list for each batch.
			this.Statistics = statistics;
			this.TimestampTicks = timestampTicks;
		}

		public List<SnapshotBusStatistics> Statistics { get; private set; }
		public long TimestampTicks { get; private set; }
	}
}
