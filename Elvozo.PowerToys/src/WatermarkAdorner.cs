/*
 * Draws a red cross over the element it adorns: two one-pixel diagonals, corner to corner.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

internal class WatermarkAdorner : Adorner
{
    public WatermarkAdorner(UIElement adornedElement) : base(adornedElement)
    {
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var pen = new Pen(Brushes.Red, 1);

        // The ends come from RenderSize on each render, so after a new layout the cross spans the
        // element's new size.
        drawingContext.DrawLine(pen, new Point(0, 0), new Point(AdornedElement.RenderSize.Width, AdornedElement.RenderSize.Height));
        drawingContext.DrawLine(pen, new Point(AdornedElement.RenderSize.Width, 0), new Point(0, AdornedElement.RenderSize.Height));
    }
}
