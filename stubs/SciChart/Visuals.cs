// Stand-in for SciChart (a commercial chart renderer that is not served): the chart controls, axes,
// label provider and line series with the properties the program sets or its views bind; they draw
// nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using Abt.Controls.SciChart.Visuals.RenderableSeries;

namespace Abt.Controls.SciChart.Visuals
{
    public interface ISciChartSurface
    {
        ObservableCollection<IRenderableSeries> RenderableSeries { get; }
    }

    public class SciChartSurface : Control, ISciChartSurface
    {
        public static readonly DependencyProperty XAxisProperty =
            DependencyProperty.Register("XAxis", typeof(IAxis), typeof(SciChartSurface));

        public static readonly DependencyProperty YAxisProperty =
            DependencyProperty.Register("YAxis", typeof(IAxis), typeof(SciChartSurface));

        public IAxis XAxis
        {
            get { return (IAxis)GetValue(XAxisProperty); }
            set { SetValue(XAxisProperty, value); }
        }

        public IAxis YAxis
        {
            get { return (IAxis)GetValue(YAxisProperty); }
            set { SetValue(YAxisProperty, value); }
        }

        public static readonly DependencyProperty SeriesSourceProperty =
            DependencyProperty.Register("SeriesSource", typeof(ObservableCollection<IChartSeriesViewModel>), typeof(SciChartSurface));

        public ObservableCollection<IChartSeriesViewModel> SeriesSource
        {
            get { return (ObservableCollection<IChartSeriesViewModel>)GetValue(SeriesSourceProperty); }
            set { SetValue(SeriesSourceProperty, value); }
        }

        public ObservableCollection<IRenderableSeries> RenderableSeries { get; } = new ObservableCollection<IRenderableSeries>();

        public ObservableCollection<IAxis> YAxes { get; } = new ObservableCollection<IAxis>();

        /// <summary>
        /// ZoomExtents does nothing in this stub, unlike SciChart, where it rescales the axes to
        /// fit all series data.
        /// </summary>
        public void ZoomExtents()
        {
        }
    }

    public class SciChartOverview : Control
    {
        public ISciChartSurface ParentSurface { get; set; }

        public IDataSeries DataSeries { get; set; }
    }

    public class SciChartScrollbar : Control
    {
        public static readonly DependencyProperty AxisProperty =
            DependencyProperty.Register("Axis", typeof(IAxis), typeof(SciChartScrollbar));

        /// <summary>
        /// Nothing in this stub raises SelectedRangeChanged, unlike SciChart's scrollbar, which
        /// raises it as the user drags or resizes its selection.
        /// </summary>
        public event EventHandler<SelectedRangeChangedEventArgs> SelectedRangeChanged;

        public IAxis Axis
        {
            get { return (IAxis)GetValue(AxisProperty); }
            set { SetValue(AxisProperty, value); }
        }
    }
}

namespace Abt.Controls.SciChart.Visuals.Axes
{
    public enum AutoRange
    {
        Once,
        Always,
        Never
    }

    public interface IAxis
    {
    }

    public class NumericAxis : FrameworkElement, IAxis
    {
        public static readonly DependencyProperty VisibleRangeProperty =
            DependencyProperty.Register("VisibleRange", typeof(IRange), typeof(NumericAxis));

        public string Id { get; set; }

        public IRange VisibleRange
        {
            get { return (IRange)GetValue(VisibleRangeProperty); }
            set { SetValue(VisibleRangeProperty, value); }
        }
    }

    public class NumericLabelProvider
    {
        public virtual void Init(IAxis parentAxis)
        {
        }

        /// <summary>
        /// Labels here are only Convert.ToString of the value, ignoring the axis text format that
        /// SciChart's label provider applies.
        /// </summary>
        public virtual string FormatLabel(IComparable dataValue)
        {
            return Convert.ToString(dataValue);
        }

        public virtual string FormatCursorLabel(IComparable dataValue)
        {
            return Convert.ToString(dataValue);
        }
    }
}

namespace Abt.Controls.SciChart.Visuals.RenderableSeries
{
    public interface IRenderableSeries
    {
        IDataSeries DataSeries { get; set; }
    }

    public class FastLineRenderableSeries : DependencyObject, IRenderableSeries
    {
        public static readonly DependencyProperty DataSeriesProperty =
            DependencyProperty.Register("DataSeries", typeof(IDataSeries), typeof(FastLineRenderableSeries));

        public static readonly DependencyProperty SeriesColorProperty =
            DependencyProperty.Register("SeriesColor", typeof(Color), typeof(FastLineRenderableSeries));

        public IDataSeries DataSeries
        {
            get { return (IDataSeries)GetValue(DataSeriesProperty); }
            set { SetValue(DataSeriesProperty, value); }
        }

        public bool AntiAliasing { get; set; }

        public bool IsDigitalLine { get; set; }

        public Color SeriesColor
        {
            get { return (Color)GetValue(SeriesColorProperty); }
            set { SetValue(SeriesColorProperty, value); }
        }

        public int StrokeThickness { get; set; }

        public string YAxisId { get; set; }
    }
}
