using System.Windows;

namespace Elvozo.DirectX.Controls
{
    /// <summary>
    /// Size of a FrameworkElement for rendering: the actual (layout) size, or the set Width and Height when the element was not yet laid out.
    /// </summary>
    internal static class LayoutHelper
    {
        /// <summary>
        /// Returns true when both width and height are valid (bigger than 0 and finite).
        /// </summary>
        public static bool GetRenderSize(FrameworkElement element, out double width, out double height)
        {
            width = element.ActualWidth;
            height = element.ActualHeight;

            if (!IsValidSize(width))
                width = element.Width;

            if (!IsValidSize(height))
                height = element.Height;

            return IsValidSize(width) && IsValidSize(height);
        }

        private static bool IsValidSize(double value)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
