using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Elvozo.Utilities
{
    /// <summary>
    /// BitmapRendering class renders any framework element (like Viewport3D) to bitmap.
    /// </summary>
    /// <example>
    /// Following example shows how to render Viewport3D to bitmap.
    /// <code lang="cs">
    /// var renderTargetBitmap = BitmapRendering.RenderToBitmap(TheViewport3D);
    /// MyImage.Source = renderTargetBitmap;
    /// </code>
    /// </example>
    public class BitmapRendering
    {
        /// <summary>
        /// RenderToBitmap renders the provided objectToRender to RenderTargetBitmap that can be used as an ImageSource for an Image control.
        /// </summary>
        /// <param name="objectToRender">FrameworkElement that should be rendered to bitmap (for example a Viewport3D control)</param>
        /// <param name="backgroundBrush">Optional brush that can be used to fill the background of the rendered object</param>
        /// <param name="dpi">Number that specifies the resolution for the rendered bitmap (the default value is 96) - increase this number to render higher resolution image</param>
        /// <param name="renderTargetBitmapToReuse">RenderTargetBitmap to reuse. When creating RenderTargetBitmap there is a big memory allocation that can slow down later garbage colledtor. To speed up the process, this memory can be reused if we know the new rendered image will have the same size. This can be done by passing the previously used RenderTargetBitmap in this renderTargetBitmapToReuse parameter.</param>
        /// <returns>RenderTargetBitmap that can be used as an ImageSource for an Image control.</returns>
        /// <example>
        /// Following example shows how to render Viewport3D to bitmap.
        /// <code lang="cs">
        /// var renderTargetBitmap = BitmapRendering.RenderToBitmap(TheViewport3D);
        /// MyImage.Source = renderTargetBitmap;
        /// </code>
        /// </example>
        public static RenderTargetBitmap RenderToBitmap(FrameworkElement objectToRender, Brush? backgroundBrush = null, int dpi = 96, RenderTargetBitmap? renderTargetBitmapToReuse = null)
        {
            if (objectToRender == null)
                return null!;

            Thickness originalMargin = objectToRender.Margin;
            bool isMarginChanged = (originalMargin.Left > 0) || (originalMargin.Top > 0);

            if (isMarginChanged)
                objectToRender.Margin = new Thickness();

            if (MathUtils.IsZeroOrNaN(objectToRender.ActualWidth))
            {
                // It seems that Actual sizes are not yet updated - calculate manually
                objectToRender.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                objectToRender.Arrange(new Rect(0, 0, objectToRender.DesiredSize.Width, objectToRender.DesiredSize.Height));
            }

            double actualWidth  = objectToRender.ActualWidth;
            double actualHeight = objectToRender.ActualHeight;

            var renderWidth  = Convert.ToInt32(actualWidth  * dpi / 96.0);
            var renderHeight = Convert.ToInt32(actualHeight * dpi / 96.0);

            RenderTargetBitmap renderTargetBitmap;

            // Reuse renderTargetBitmapToReuse if it is provided
            if (renderTargetBitmapToReuse == null 
                || renderTargetBitmapToReuse.PixelWidth != renderWidth 
                || renderTargetBitmapToReuse.PixelHeight != renderHeight
                )
            {
                // Create new bitmap
                renderTargetBitmap = new RenderTargetBitmap(renderWidth, renderHeight, dpi, dpi, PixelFormats.Pbgra32);
            }
            else
            {
                renderTargetBitmapToReuse.Clear();
                renderTargetBitmap = renderTargetBitmapToReuse;
            }

            // Render the background brush
            if (backgroundBrush != null && backgroundBrush != Brushes.Transparent)
            {
                var rectangle = new Rectangle();
                rectangle.Width = actualWidth;
                rectangle.Height = actualHeight;
                rectangle.Fill = backgroundBrush;

                rectangle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                rectangle.Arrange(new Rect(0, 0, actualWidth, actualHeight));

                renderTargetBitmap.Render(rectangle);
            }

            renderTargetBitmap.Render(objectToRender);

            if (isMarginChanged)
            {
                objectToRender.Margin = originalMargin;
                objectToRender.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                objectToRender.Arrange(new Rect(0, 0, objectToRender.DesiredSize.Width, objectToRender.DesiredSize.Height));
            }

            return renderTargetBitmap;
        }

        /// <summary>
        /// RenderToBitmap renders the provided objectToRender to RenderTargetBitmap that can be used as an ImageSource for an Image control.
        /// </summary>
        /// <param name="objectToRender">FrameworkElement that should be rendered to bitmap (for example a Viewport3D control)</param>
        /// <param name="customWidth">Custom width value that can be used to force the width of the created bitmap. To preserve the size ratio also set the customHeight parameter or set scaleToFill.</param>
        /// <param name="customHeight">Custom height value that can be used to force the height of the created bitmap. To preserve the size ratio also set the customWidth parameter or set scaleToFill.</param>
        /// <param name="scaleToFill">Boolean value that specifies if the image should be scaled to fill the full bitmap dimensions. If false, then the image will be scaled to fit in the custom bitmap's width or height without clipping (when the image size ratio does not agree with cstom custom ratio). In that case the background will not be filled by the image.
        /// This value is used only if customWidth and customHeight are larger than 0.</param>
        /// <param name="antialiasingLevel">Optional antialiasing level (the suggested values are 1 - no antialiasing - 2, 4, or 8). Higher values produce smoother image, but the calculation time is longer.</param>
        /// <param name="backgroundBrush">Optional brush that can be used to fill the background of the rendered object. This brush is used only when customWidth and customHeight are larger than 0 and when scaleToFill is false. When it is true, then the whole image is covered by the updatedObject.</param>
        /// <param name="dpi">Number that specifies the resolution for the rendered bitmap (the default value is 96) - increase this number to render higher resolution image</param>
        /// <param name="renderTargetBitmapToReuse">RenderTargetBitmap to reuse. When creating RenderTargetBitmap there is a big memory allocation that can slow down later garbage colledtor. To speed up the process, this memory can be reused if we know the new rendered image will have the same size. This can be done by passing the previously used RenderTargetBitmap in this renderTargetBitmapToReuse parameter.</param>
        /// <returns>RenderTargetBitmap that can be used as an ImageSource for an Image control.</returns>
        public static BitmapSource RenderToBitmap(FrameworkElement objectToRender, int customWidth, int customHeight, bool scaleToFill = true, int antialiasingLevel = 0, Brush? backgroundBrush = null, int dpi = 96, RenderTargetBitmap? renderTargetBitmapToReuse = null)
        {
            if (antialiasingLevel > 8)
                throw new ArgumentOutOfRangeException(nameof(antialiasingLevel), "antialiasingLevel can have value from 0 to 8");

            if (objectToRender == null)
                return null!;

            Thickness originalMargin = objectToRender.Margin;
            bool isMarginChanged = (originalMargin.Left > 0) || (originalMargin.Top > 0);

            if (isMarginChanged)
                objectToRender.Margin = new Thickness();
            
            if (MathUtils.IsZeroOrNaN(objectToRender.ActualWidth))
            {
                // It seems that Actual sizes are not yet updated - calculate manually
                objectToRender.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                objectToRender.Arrange(new Rect(0, 0, objectToRender.DesiredSize.Width, objectToRender.DesiredSize.Height));
            }
            
            int originalWidth  = Convert.ToInt32(objectToRender.ActualWidth);
            int originalHeight = Convert.ToInt32(objectToRender.ActualHeight);

            // Render without custom size
            if (antialiasingLevel <= 1 && (customWidth <= 0 || customWidth == originalWidth) && (customHeight <= 0 || customHeight == originalHeight))
                return RenderToBitmap(objectToRender, backgroundBrush, dpi, renderTargetBitmapToReuse);

            Rect originalRect, customRect;

            if (customWidth > 0 && customHeight > 0)
            {
                double originalRatio = (double)originalWidth / (double)originalHeight;
                double customRatio   = (double)customWidth / (double)customHeight;

                if ((scaleToFill && (originalRatio < customRatio)) || (!scaleToFill && (originalRatio > customRatio)))
                {
                    // stetch image horizontally
                    var stretchedHeight = customRatio / originalRatio * customHeight;
                    originalRect = new Rect(0, (customHeight - stretchedHeight) / 2, customWidth, stretchedHeight);
                }
                else
                {
                    // stetch image vertically
                    var stretchedWidth = (originalRatio / customRatio) * customWidth;
                    originalRect = new Rect((customWidth - stretchedWidth) / 2, 0, stretchedWidth, customHeight);
                }

                customRect = new Rect(0, 0, customWidth, customHeight);
            }
            else if (customWidth > 0)
            {
                // Preserve the image ratio by calculating the height
                double calculatedHeight = ((double)customWidth / (double)originalWidth) * originalHeight;

                originalRect = new Rect(0, 0, customWidth, calculatedHeight);
                customRect   = originalRect;
            }
            else if (customHeight > 0)
            {
                // Preserve the image ratio by calculating the width
                double calculatedWidth = ((double)customHeight / (double)originalHeight) * originalWidth;

                originalRect = new Rect(0, 0, calculatedWidth, customHeight);
                customRect   = originalRect;
            }
            else
            {
                originalRect = new Rect(0, 0, originalWidth, originalHeight);
                customRect   = originalRect;
            }

            if (antialiasingLevel > 1)
            {
                originalRect = new Rect(originalRect.X * antialiasingLevel, originalRect.Y * antialiasingLevel, originalRect.Width * antialiasingLevel, originalRect.Height * antialiasingLevel);
                customRect = new Rect(0, 0, customRect.Width * antialiasingLevel, customRect.Height * antialiasingLevel);
            }

            var drawingVisual = new DrawingVisual();

            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                if (backgroundBrush != null && backgroundBrush != Brushes.Transparent)
                {
                    drawingContext.DrawRectangle(backgroundBrush, null, customRect);
                }

                // First create a visualBrush that renders the objectToRender at original size and then set the Stretch property
                var visualBrush = new VisualBrush(objectToRender)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, originalWidth, originalHeight), // Set ViewBox so the visual is rendered without scaling
                    Stretch = Stretch.Uniform
                };

                drawingContext.DrawRectangle(visualBrush, null, originalRect);
            }

            if (dpi <= 0)
                dpi = 96;

            double renderDpi = (double)dpi / 96.0;
            int renderWidth  = Convert.ToInt32(customRect.Width  * renderDpi);
            int renderHeight = Convert.ToInt32(customRect.Height * renderDpi);

            RenderTargetBitmap renderTargetBitmap;

            if (renderTargetBitmapToReuse == null || renderTargetBitmapToReuse.PixelWidth != renderWidth || renderTargetBitmapToReuse.PixelHeight != renderHeight)
            {
                renderTargetBitmap = new RenderTargetBitmap(renderWidth, renderHeight, dpi, dpi, PixelFormats.Pbgra32);
            }
            else
            {
                renderTargetBitmapToReuse.Clear();
                renderTargetBitmap = renderTargetBitmapToReuse;
            }

            renderTargetBitmap.Render(drawingVisual);
            
            if (isMarginChanged)
            {
                objectToRender.Margin = originalMargin;
                objectToRender.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                objectToRender.Arrange(new Rect(0, 0, objectToRender.DesiredSize.Width, objectToRender.DesiredSize.Height));
            }

            BitmapSource renderedBitmap;
            if (antialiasingLevel > 1)
            {
                var scaleTransform = new ScaleTransform(1.0/antialiasingLevel, 1.0/antialiasingLevel);
                renderedBitmap = new TransformedBitmap(renderTargetBitmap, scaleTransform);
            }
            else
            {
                renderedBitmap = renderTargetBitmap;
            }

            return renderedBitmap;
        }
    }
}
