/*
 * Links a SciChartOverview to the chart surface that an ItemsControl generates for its first item,
 * through an attached property that holds that ItemsControl. The link is made in stages. The
 * change callback first waits for the generator to finish creating containers, then waits for the
 * first container to load, and only then reads the surface from the container's first visual
 * child. After that, each Add to the surface's RenderableSeries points the overview's DataSeries
 * at series 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Abt.Controls.SciChart.Visuals;

namespace J1939DatalinkDiagnosticTool.Helper
{
    public class SciChartOverviewExtensions
    {
        public static readonly DependencyProperty ItemsControlParentSurfaceProperty = DependencyProperty.RegisterAttached("ItemsControlParentSurface", typeof(ItemsControl), typeof(SciChartOverviewExtensions)
            , new PropertyMetadata(null, OnItemsControlPropertyChanged));

        public static void SetItemsControlParentSurface(UIElement element, ItemsControl value)
        {
            element.SetValue(ItemsControlParentSurfaceProperty, value);
        }
        public static ItemsControl GetItemsControlParentSurface(UIElement element)
        {
            return (ItemsControl)element.GetValue(ItemsControlParentSurfaceProperty);
        }

        /// <summary>
        /// The target must be a SciChartOverview, because the cast throws for any other element. A
        /// null ItemsControl, or one whose first container is missing, leaves the overview with no
        /// parent surface.
        /// </summary>
        static void OnItemsControlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SciChartOverview overview = (SciChartOverview)d;
            ItemsControl itemsControl = e.NewValue as ItemsControl;
            if (itemsControl == null)
            {
                overview.ParentSurface = null;
                return;
            }

            itemsControl.ItemContainerGenerator.StatusChanged += (_, __) =>
            {
                if (itemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    FrameworkElement element = itemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
                    if (element == null)
                    {
                        overview.ParentSurface = null;
                        return;
                    }

                    element.Loaded += (s, x) =>
                    {
                        // Assumes the item template's root has the chart surface as its first
                        // visual child. A different template layout gives null here.
                        ISciChartSurface surface = VisualTreeHelper.GetChild(s as DependencyObject, 0) as ISciChartSurface;
                        overview.ParentSurface = surface;
                        overview.ParentSurface.RenderableSeries.CollectionChanged += (o, args) =>
                        {
                            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                            {
                                overview.DataSeries = overview.ParentSurface.RenderableSeries[0].DataSeries;
                            }
                        };
                    };
                }
            };
        }
    }
}
