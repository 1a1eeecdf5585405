/*
 * Ties the module graph list to an overview chart's scrollbar. It zooms the overview to its data
 * and copies each selected range to every channel and to the view model.
 */
using Abt.Controls.SciChart;
using J1939DatalinkDiagnosticTool.ViewModel;
using J1939DatalinkDiagnosticTool.ViewModel.Playback;
using System.Windows;
using System.Windows.Controls;

namespace J1939DatalinkDiagnosticTool.View.Playback
{
    /// <summary>
    /// Interaction logic for PlaybackModuleGraphView.xaml
    /// </summary>
    public partial class PlaybackModuleGraphView : UserControl
    {
        public PlaybackModuleGraphView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows all of the overview's data at once, so the scrollbar selection begins from the
        /// full range.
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
                // Items are cast with as, so an item that isn't a
                // PlaybackModuleGraphDataChannelViewModel becomes null and its assignment throws.
                foreach (var itemChart in listBoxCharts.ItemsSource)
                {
                    (itemChart as PlaybackModuleGraphDataChannelViewModel).XVisibleRange = newVisibleRange;
                }

                // The range's Min and Max become the selected tick bounds; for example, 40 to 90
                // stores 40 and 90. This runs only when ItemsSource is set.
                var viewModel = (PlaybackModuleGraphViewModel)this.DataContext;
                viewModel.StartSelectTicks = newVisibleRange.Min;
                viewModel.EndSelectTicks = newVisibleRange.Max;
            }
        }
    }
}
