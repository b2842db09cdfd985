using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Renders WPF image sources, brushes and elements into bitmaps that can be used as DXEngine textures.
    /// </summary>
    internal static class CanvasToTextureConverter
    {
        private const double Dpi = 96.0;

        /// <summary>
        /// Renders the image source with the transform applied into a bitmap with the specified size.
        /// </summary>
        public static BitmapSource RenderTransformedImageSource(ImageSource imageSource, int width, int height, Transform transform, bool freeze)
        {
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
            {
                if (transform != null)
                    drawingContext.PushTransform(transform);

                drawingContext.DrawImage(imageSource, new Rect(0, 0, width, height));

                if (transform != null)
                    drawingContext.Pop();
            }

            return RenderVisual(drawingVisual, width, height, freeze);
        }

        /// <summary>
        /// Lays out the element to the specified size and renders it into a bitmap; when background is not null it is drawn behind the element.
        /// </summary>
        public static RenderTargetBitmap RenderElementToBitmap(UIElement element, int width, int height, Brush background, bool freeze)
        {
            var size = new Size(width, height);
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();

            var renderTargetBitmap = new RenderTargetBitmap(width, height, Dpi, Dpi, PixelFormats.Pbgra32);

            if (background != null)
            {
                var backgroundVisual = new DrawingVisual();
                using (var drawingContext = backgroundVisual.RenderOpen())
                    drawingContext.DrawRectangle(background, null, new Rect(size));

                renderTargetBitmap.Render(backgroundVisual);
            }

            renderTargetBitmap.Render(element);

            if (freeze)
                renderTargetBitmap.Freeze();

            return renderTargetBitmap;
        }

        /// <summary>
        /// Returns the size of the image in pixels (for images without pixels, like DrawingImage, the size in device independent units).
        /// </summary>
        public static SharpDX.Size2 GetImageSourcePixelSize(ImageSource imageSource)
        {
            if (imageSource is BitmapSource bitmapSource)
                return new SharpDX.Size2(bitmapSource.PixelWidth, bitmapSource.PixelHeight);

            if (imageSource == null)
                return new SharpDX.Size2(0, 0);

            return new SharpDX.Size2((int)Math.Ceiling(imageSource.Width), (int)Math.Ceiling(imageSource.Height));
        }

        /// <summary>
        /// Renders the image source scaled to the specified size into a bitmap.
        /// </summary>
        public static BitmapSource RenderImageSourceToBitmap(ImageSource imageSource, int width, int height, bool freeze)
        {
            return RenderTransformedImageSource(imageSource, width, height, null, freeze);
        }

        /// <summary>
        /// Loads the image file (the file is read immediately and not kept open).
        /// </summary>
        public static BitmapImage LoadBitmapImage(string fileName)
        {
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.UriSource = new Uri(System.IO.Path.GetFullPath(fileName), UriKind.Absolute);
            bitmapImage.EndInit();

            return bitmapImage;
        }

        private static RenderTargetBitmap RenderVisual(Visual visual, int width, int height, bool freeze)
        {
            var renderTargetBitmap = new RenderTargetBitmap(width, height, Dpi, Dpi, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(visual);

            if (freeze)
                renderTargetBitmap.Freeze();

            return renderTargetBitmap;
        }
    }

    /// <summary>
    /// Byte buffers reused (per thread) when bitmap pixels are copied into textures.
    /// </summary>
    internal static class TempBuffersCache
    {
        [ThreadStatic]
        private static byte[] _byteBuffer;

        /// <summary>
        /// Returns a buffer with the specified length; the buffer is reused by the next call on the same thread.
        /// </summary>
        public static byte[] GetByteBuffer(int length)
        {
            if (_byteBuffer == null || _byteBuffer.Length != length)
                _byteBuffer = new byte[length];

            return _byteBuffer;
        }
    }

    /// <summary>
    /// Flips images with 4 bytes per pixel.
    /// </summary>
    internal static class ImageFlipHelper
    {
        private const int BytesPerPixel = 4;

        public static byte[] FlipHorizontal(byte[] imageContent, int width, int height)
        {
            var flipped = new byte[imageContent.Length];
            int stride = width * BytesPerPixel;

            for (int y = 0; y < height; y++)
            {
                int rowStart = y * stride;
                for (int x = 0; x < width; x++)
                    Buffer.BlockCopy(imageContent, rowStart + x * BytesPerPixel, flipped, rowStart + (width - 1 - x) * BytesPerPixel, BytesPerPixel);
            }

            return flipped;
        }

        public static byte[] FlipVertical(byte[] imageContent, int width, int height)
        {
            var flipped = new byte[imageContent.Length];
            int stride = width * BytesPerPixel;

            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(imageContent, y * stride, flipped, (height - 1 - y) * stride, stride);

            return flipped;
        }

        public static byte[] FlipBoth(byte[] imageContent, int width, int height)
        {
            return FlipVertical(FlipHorizontal(imageContent, width, height), width, height);
        }
    }
}
