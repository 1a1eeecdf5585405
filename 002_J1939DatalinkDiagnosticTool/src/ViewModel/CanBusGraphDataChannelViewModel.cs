/*
 * Holds the state of one chart channel for data binding: a data series of double X/Y points, its
 * color, name, units and visible axis ranges. Each of these properties raises a change
 * notification when its value changes. The constructor caps the series at the given size, and
 * Reset empties that same series instead of replacing it.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.Entities;
using System.Windows.Media;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    public class CanBusGraphDataChannelViewModel : ViewModelBase
    {
        private Color color;
        private IXyDataSeries<double, double> channelDataSeries;
        private DoubleRange xVisibleRange;
        private DoubleRange yVisibleRange;
        private string channelName;
        private string channelUnits;

        /// <summary>
        /// The series gets FifoCapacity equal to size, so once it holds that many points, each
        /// appended point pushes out the oldest one. For example, with a size of 1000, the 1001st
        /// point drops the first.
        /// </summary>
        public CanBusGraphDataChannelViewModel(int size, Color color)
        {
            SeriesColor = color;
            ChannelDataSeries = new XyDataSeries<double, double>() { FifoCapacity = size };
        }

        public string ChannelName
        {
            get { return channelName; }
            set { Set(() => ChannelName, ref channelName, value); }
        }
        
        /// <summary>
        /// AutoRange and Statistic are plain auto-properties, so assigning them raises no change
        /// notification to bindings.
        /// </summary>
        public AutoRange AutoRange { get; set; }
        
        public string ChannelUnits
        {
            get { return channelUnits; }
            set { Set(() => ChannelUnits, ref channelUnits, value); }
        }
        
        public IExtendedStatistics Statistic { get; set; }
        
        public Color SeriesColor
        {
            get { return color; }
            set { Set(() => SeriesColor, ref color, value); }
        }
        
        public IXyDataSeries<double, double> ChannelDataSeries
        {
            get { return channelDataSeries; }
            set { Set(() => ChannelDataSeries, ref channelDataSeries, value); }
        }

        public DoubleRange XVisibleRange
        {
            get { return xVisibleRange; }
            set { Set(() => XVisibleRange, ref xVisibleRange, value); }
        }

        public DoubleRange YVisibleRange
        {
            get { return yVisibleRange; }
            set { Set(() => YVisibleRange, ref yVisibleRange, value); }
        }

        /// <summary>
        /// This value is computed from ChannelUnits. Only ChannelUnits raises a change when the
        /// units are set, not YAxisTitle.
        /// </summary>
        public string YAxisTitle => ChannelUnits;

        public void Reset()
        {
            // Clearing the existing series keeps the object that bindings already hold, and no
            // ChannelDataSeries change is raised.
            channelDataSeries.Clear();
        }
    }
}
