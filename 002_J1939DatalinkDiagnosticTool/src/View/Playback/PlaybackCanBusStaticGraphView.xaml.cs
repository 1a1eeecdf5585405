/*
 * Keeps a list of CAN bus statistic charts in step with an overview chart's scrollbar. The
 * overview first zooms to fit its data, and each selected range is then copied to every chart and
 * to the view model.
 */
using Abt.Controls.SciChart;   
using Abt.Controls.SciChart.Visuals.Axes;
using J1939DatalinkDiagnosticTool.ViewModel;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using System.Windows.Controls;
using System.Windows;

namespace J1939DatalinkDiagnosticTool.View.Playback
{
    /// <summary>
    /// Interaction logic for PlaybackCanBusStaticGraphView.xaml
    /// </summary>
    public partial class PlaybackCanBusStaticGraphView : UserControl
    {
        public PlaybackCanBusStaticGraphView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fits the overview's axes to all of its data, so the scrollbar selection starts from the
        /// full data range.
        /// </summary>
        private void OnOverviewSurfaceLoaded(object sender, RoutedEventArgs e)
        {
            OverviewSurface.ZoomExtents();
        }

        private void SciChartScrollbar_SelectedRangeChanged(object sender, Abt.Controls.SciChart.SelectedRangeChangedEventArgs e)
        {
            // Convert your data-range in something that microcharts can understand: A simple double-valued range
            var newVisibleRange = e.SelectedRange.AsDoubleRange();

            // Update VisibleRange on all our sparklines

            if (listBoxCharts.ItemsSource != null)
            {
                // Every item must be a PlaybackCanBusStatisticGraphDataChannelViewModel; for any
                // other item the as-cast gives null and the assignment throws.
                foreach (var itemChart in listBoxCharts.ItemsSource)
                {
                    (itemChart as PlaybackCanBusStatisticGraphDataChannelViewModel).XVisibleRange = newVisibleRange;
                }

                // Selecting 100 to 250 stores StartSelectTicks 100 and EndSelectTicks 250; the
                // DataContext must be a PlaybackCanBusStaticGraphViewModel or the cast throws.
                var viewModel = (PlaybackCanBusStaticGraphViewModel)this.DataContext;
                viewModel.StartSelectTicks = newVisibleRange.Min;
                viewModel.EndSelectTicks = newVisibleRange.Max;
            }
        }
    }
}
