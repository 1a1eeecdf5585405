// Stand-in for SciChart (a commercial chart renderer that is not served): ranges, the scrollbar's
// event arguments and the chart series view model, as the program uses them.
using System.Windows.Markup;
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.RenderableSeries;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Abt.Controls.SciChart")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Abt.Controls.SciChart.Visuals")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Abt.Controls.SciChart.Visuals.Axes")]
[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "Abt.Controls.SciChart.Visuals.RenderableSeries")]

namespace Abt.Controls.SciChart
{
    /// <summary>
    /// IRange here has only AsDoubleRange; SciChart's IRange also exposes the range's Min and Max,
    /// which code against this stub reaches only through DoubleRange.
    /// </summary>
    public interface IRange
    {
        DoubleRange AsDoubleRange();
    }

    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }

        public double Max { get; set; }

        public DoubleRange AsDoubleRange()
        {
            return this;
        }
    }

    public class SelectedRangeChangedEventArgs : System.EventArgs
    {
        public SelectedRangeChangedEventArgs(IRange selectedRange)
        {
            SelectedRange = selectedRange;
        }

        public IRange SelectedRange { get; private set; }
    }

    public interface IChartSeriesViewModel
    {
        IDataSeries DataSeries { get; }

        IRenderableSeries RenderableSeries { get; }
    }

    public class ChartSeriesViewModel : IChartSeriesViewModel
    {
        public ChartSeriesViewModel(IDataSeries dataSeries, IRenderableSeries renderableSeries)
        {
            DataSeries = dataSeries;
            RenderableSeries = renderableSeries;
            renderableSeries.DataSeries = dataSeries;
        }

        public IDataSeries DataSeries { get; private set; }

        public IRenderableSeries RenderableSeries { get; private set; }
    }
}
