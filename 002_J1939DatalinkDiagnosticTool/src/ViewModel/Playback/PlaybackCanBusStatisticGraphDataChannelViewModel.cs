using System.Windows.Media;
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.Recording;

namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    ///<summary>
    ///Main ViewModel containing the important information relevant to the CAN bus graph
    ///</summary>
    public class PlaybackCanBusStatisticGraphDataChannelViewModel : ViewModelBase
    {
        private Color color;
        private SolidColorBrush annotationColor;
        private IXyDataSeries<long,double> channelDataSeries;

        private DoubleRange xVisibleRange;
        private DoubleRange yVisibleRange;
        private string channelName;
        private double currentValue;
        private SolidColorBrush annotationTextColor;
        private string channelUnits;

        /// <summary>
        /// Instantiate an instance of the PlaybackCanBusStatisticsGraphDataChannelViewModel
        /// </summary>
        /// <param name="color">the Color type for the graph</param>
        public PlaybackCanBusStatisticGraphDataChannelViewModel(Color color)
        {
            //Initializations for each individual CAN Bus Graph Channels
            SeriesColor = color;
            // The annotation brush is built once from the construction color and does not follow
            // later SeriesColor changes.
            AnnotationColor = new SolidColorBrush(color);
            // This series has no FIFO capacity, so playback points accumulate until Reset clears
            // them.
            ChannelDataSeries = new XyDataSeries<long,double>();
        }

        /// <summary>
        /// Instantiate an instance of the PlaybackCanBusStatisticsGraphDataChannelViewModel
        /// </summary>
        /// <param name="size"></param>
        /// <param name="color"></param>
        public PlaybackCanBusStatisticGraphDataChannelViewModel(int size, Color color)
        {
            SeriesColor = color;
            AnnotationColor = new SolidColorBrush(color);
            // With FifoCapacity set, the oldest points are dropped once size points are held.
            ChannelDataSeries = new XyDataSeries<long,double> { FifoCapacity = size };
        }


        /// <summary>
        /// Gets or sets the Parameter id
        /// </summary>
        public int ParameterId { get; set; }

        /// <summary>
        /// Gets or sets the color used for the value axis label
        /// </summary>
        public SolidColorBrush AnnotationColor
        {
            get { return annotationColor; }
            set { Set(() => AnnotationColor, ref annotationColor, value); }
        }

        /// <summary>
        /// This gets or sets the color for the chart
        /// </summary>
        public SolidColorBrush AnnotationTextColor
        {
            // Until a brush is set, the getter returns a new white brush.
            get { return annotationTextColor ?? new SolidColorBrush(Colors.White); }
            set { Set(() => AnnotationTextColor, ref annotationTextColor, value); }
        }

        /// <summary>
        /// Gets or sets the name of the channel
        /// </summary>
        public string ChannelName
        {
            get { return channelName; }
            set { Set(() => ChannelName, ref channelName, value); }
        }

        /// <summary>
        /// Gets or sets the Units that the chart channel will use. 
        /// </summary>
        public string ChannelUnits
        {
            get { return channelUnits; }
            set { Set(() => ChannelUnits, ref channelUnits, value); }
        }

        /// <summary>
        /// Gets or sets the Bus statistic being evaluated
        /// </summary>
        public SnapshotBusStatistics Statistic { get; set; }

        /// <summary>
        /// Gets or sets the Color for the graph channel being used.
        /// </summary>
        public Color SeriesColor
        {
            get
            {
                return color;
            }
            set
            {
                Set(() => SeriesColor, ref color, value);
            }
        }

        /// <summary>
        /// Gets or sets the DataSeries for the graph channel
        /// </summary>
        public IXyDataSeries<long, double> ChannelDataSeries
        {
            get { return channelDataSeries; }
            set { Set(() => ChannelDataSeries, ref channelDataSeries, value); }
        }

        /// <summary>
        /// Gets or sets the range for the X series while grabbing data.
        /// </summary>
        public DoubleRange XVisibleRange
        {
            get { return xVisibleRange; }
            set { Set(() => XVisibleRange, ref xVisibleRange, value); }
        }

        /// <summary>
        /// Gets or sets the current value being displayed for this channel
        /// </summary>
        public double CurrentValue
        {
            get
            {
                return currentValue;
            }
            set
            {
                Set(() => CurrentValue, ref currentValue, value);
            }
        }

        /// <summary>
        /// Gets or sets the Range for the band that will show the value (Y) axis for the graph
        /// </summary>
        public DoubleRange YVisibleRange
        {
            get { return yVisibleRange; }
            set { Set(() => YVisibleRange, ref yVisibleRange, value); }
        }


        /// <summary>
        /// Gets the Title of the Y Axis, the channel units
        /// </summary>
        public string YAxisTitle
        {
            // YAxisTitle raises no change notification of its own, so a later ChannelUnits change
            // does not refresh a bound title.
            get { return ChannelUnits; }
        }

        /// <summary>
        /// Gets or sets the autorange type for the graph
        /// </summary>
        public AutoRange AutoRange { get; set; }

        /// <summary>
        /// Resets the vehicle information for chart.
        /// </summary>
        public void Reset()
        {
            //--preserve the series, axis and renderables
            ChannelDataSeries.Clear();
        }
    }
}
