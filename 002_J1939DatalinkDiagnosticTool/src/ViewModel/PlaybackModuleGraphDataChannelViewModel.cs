/*
 * Holds the state of one chart channel for playback data: a data series of long X and ulong Y
 * points, its color, name, units, X visible range and the SnapshotModule the channel belongs to.
 * One constructor leaves the series unbounded, and the other caps it at a given size. Reset
 * empties the current series in place.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.Recording;
using System.Windows.Media;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    public class PlaybackModuleGraphDataChannelViewModel : ViewModelBase
    {
        private Color color;
        private IXyDataSeries<long, ulong> channelDataSeries;
        private DoubleRange xVisibleRange;
        private string channelName;
        private string channelUnits;

        /// <summary>
        /// Without a FifoCapacity, the series keeps every point appended to it.
        /// </summary>
        public PlaybackModuleGraphDataChannelViewModel(Color color)
        {
            SeriesColor = color;
            ChannelDataSeries = new XyDataSeries<long, ulong>();
        }
        /// <summary>
        /// With FifoCapacity set to size, each point added past that count drops the oldest one.
        /// </summary>
        public PlaybackModuleGraphDataChannelViewModel(int size, Color color)
        {
            SeriesColor = color;
            ChannelDataSeries = new XyDataSeries<long, ulong>() { FifoCapacity = size };
        }

        public string ChannelName
        {
            get { return channelName; }
            set { Set(() => ChannelName, ref channelName, value); }
        }

        public string ChannelUnits
        {
            get { return channelUnits; }
            set { Set(() => ChannelUnits, ref channelUnits, value); }
        }

        /// <summary>
        /// Ecu is a plain auto-property, so assigning it raises no change notification.
        /// </summary>
        public SnapshotModule Ecu { get; set; }

        public Color SeriesColor
        {
            get { return color; }
            set { Set(() => SeriesColor, ref color, value); }
        }

        public IXyDataSeries<long, ulong> ChannelDataSeries
        {
            get { return channelDataSeries; }
            set { Set(() => ChannelDataSeries, ref channelDataSeries, value); }
        }

        public DoubleRange XVisibleRange
        {
            get { return xVisibleRange; }
            set { Set(() => XVisibleRange, ref xVisibleRange, value); }
        }

        /// <summary>
        /// This value is computed from ChannelUnits, and no YAxisTitle change is raised when the
        /// units change.
        /// </summary>
        public string YAxisTitle => ChannelUnits;

        public void Reset()
        {
            // The series object is kept and only its points are removed, so bindings to
            // ChannelDataSeries stay attached.
            channelDataSeries.Clear();
        }
    }
}
