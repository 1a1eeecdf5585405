/*
 * Bindable state for one channel plotted on a SciChart graph: its name, units, color, visible X
 * range and a fixed-size XY data series. YAxisTitle is derived from ChannelUnits. Reset empties
 * the series in place, so charts bound to ChannelDataSeries keep the same instance.
 */
using System.Windows.Media;
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.Entities;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    public class ModuleGraphDataChannelViewModel : ViewModelBase
    {
        private Color color;
        private IXyDataSeries<double, double> channelDataSeries;    
        private DoubleRange xVisibleRange;
        private string channelName;
        private string channelUnits;    
        public ModuleGraphDataChannelViewModel(int size, Color color)
        {
            SeriesColor = color;
            // FifoCapacity makes the series a rolling buffer. With size 1000, appending point 1001
            // drops the oldest point, so memory stays bounded on long runs.
            ChannelDataSeries = new XyDataSeries<double, double> { FifoCapacity = size };
        }

        public string ChannelName
        {
            get { return channelName; }
            set { Set(ref channelName, value); }
        }

        public string ChannelUnits
        {
            get { return channelUnits; }
            set { Set(ref channelUnits, value); }
        }

        public IEcu Ecu { get; set; }

        public Color SeriesColor
        {
            get { return color; }
            set { Set(ref color, value); }
        }

        public IXyDataSeries<double, double> ChannelDataSeries
        {
            get { return channelDataSeries; }
            set { Set(ref channelDataSeries, value); }
        }

        public DoubleRange XVisibleRange
        {
            get { return xVisibleRange; }
            set { Set(ref xVisibleRange, value); }
        }

        /// <summary>
        /// Read-only, and computed from ChannelUnits each time it is read.
        /// </summary>
        public string YAxisTitle { get => this.ChannelUnits; }

        public void Reset()
        {
            // Clears the data points but keeps the series object and its FIFO capacity.
            channelDataSeries.Clear();
        }
    }
}
