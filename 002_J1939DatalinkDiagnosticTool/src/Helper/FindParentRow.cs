using System.Windows;
using System.Windows.Media;

namespace J1939DatalinkDiagnosticTool.Helper
{
    /// <summary>
    /// Static Class with Extension Methode to make it easier to traverse the VisualTree
    /// </summary>
    public static class FindParentRow
    {
        /// <summary>
        /// Walks up the Visual Tree to find a specified Parent Control
        /// </summary>
        /// <typeparam name="TParent"></typeparam>
        /// <param name="child">the child Control</param>
        /// <param name="resultElement">the parent Control</param>
        /// <returns></returns>
        public static bool TryFindParentRow<TParent>(this DependencyObject child, out TParent resultElement)
            where TParent : DependencyObject
        {
            resultElement = null;

            // Starts from the parent, so the child itself is never returned even when it matches
            // TParent.
            DependencyObject parentElement = VisualTreeHelper.GetParent(child);
            if (parentElement is TParent parent)
            {
                resultElement = parent;
                return true;
            }

            // Recurses up to the root; false when no ancestor matches, and resultElement is then
            // null.
            return parentElement != null && parentElement.TryFindParentRow(out resultElement);
        }
    }
}
