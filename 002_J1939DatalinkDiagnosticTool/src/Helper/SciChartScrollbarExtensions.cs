/*
 * Binds a SciChartScrollbar to the X axis of the chart surface generated for the first item of an
 * ItemsControl, which is passed in through an attached property. As in the overview helper, the
 * axis is looked up only after the item containers are generated and the first container has
 * loaded. A null ItemsControl or a missing first container clears the scrollbar's axis.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Abt.Controls.SciChart.Visuals;

namespace J1939DatalinkDiagnosticTool.Helper
{
    public class SciChartScrollbarExtensions
    {
        public static readonly DependencyProperty ItemsControlParentSurfaceProperty = DependencyProperty.RegisterAttached("ItemsControlParentSurface", typeof(ItemsControl), typeof(SciChartScrollbarExtensions)
            , new PropertyMetadata(null, OnItemsControlPropertyChanged));

        public static void SetItemsControlParentSurface(UIElement element, ItemsControl value)
        {
            element.SetValue(ItemsControlParentSurfaceProperty, value);
        }
        public static ItemsControl GetItemsControlParentSurface(UIElement element)
        {
            return (ItemsControl)element.GetValue(ItemsControlParentSurfaceProperty);
        }

        static void OnItemsControlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SciChartScrollbar scrollbar = (SciChartScrollbar)d;
            ItemsControl itemsControl = e.NewValue as ItemsControl;
            if (itemsControl == null)
            {
                scrollbar.Axis = null;
                return;
            }

            itemsControl.ItemContainerGenerator.StatusChanged += (_, __) =>
            {
                if (itemsControl.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                    FrameworkElement element = itemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;

                    if (element == null)
                    {
                        scrollbar.Axis = null;
                        return;
                    }

                    element.Loaded += (s, x) =>
                    {
                        // Walks a fixed path down the item template: the first child three levels
                        // deep, then the second child. Any change to the template's nesting must
                        // be matched in these indices.
                        SciChartSurface surface = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(s as DependencyObject, 0), 0), 0), 1) as SciChartSurface;
                        scrollbar.Axis = surface.XAxis;
                    };
                }
            };
        }
    }
}
