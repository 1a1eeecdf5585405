using System.Collections.Generic;
using System.Windows;
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Visuals;
using Abt.Controls.SciChart.Visuals.Axes;

namespace J1939DatalinkDiagnosticTool.Helper
{
    /// <summary>
    /// Gives a SciChartSurface one Y axis per chart series, with the ids "0", "1", ... that the
    /// playback graph view models set as each series' YAxisId (its index in the list).
    /// </summary>
    public class SciChartYAxesExtensions
    {
        public static readonly DependencyProperty ChartSeriesProperty = DependencyProperty.RegisterAttached("ChartSeries", typeof(IList<IChartSeriesViewModel>), typeof(SciChartYAxesExtensions)
            , new PropertyMetadata(null, OnChartSeriesPropertyChanged));

        public static void SetChartSeries(UIElement element, IList<IChartSeriesViewModel> value)
        {
            element.SetValue(ChartSeriesProperty, value);
        }
        public static IList<IChartSeriesViewModel> GetChartSeries(UIElement element)
        {
            return (IList<IChartSeriesViewModel>)element.GetValue(ChartSeriesProperty);
        }

        /// <summary>
        /// The view models build the whole list before they raise ChartSeries, so the axes are made
        /// once per list. The attached control must be a SciChartSurface, or the cast throws.
        /// </summary>
        static void OnChartSeriesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SciChartSurface surface = (SciChartSurface)d;
            IList<IChartSeriesViewModel> series = e.NewValue as IList<IChartSeriesViewModel>;

            surface.YAxes.Clear();
            for (int i = 0; series != null && i < series.Count; i++)
            {
                surface.YAxes.Add(new NumericAxis { Id = i.ToString() });
            }
        }
    }
}
