using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Elvozo.DirectX.Common;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Class contains helper methods that are used in the Elvozo.DXEngine.WPF library.
    /// </summary>
    internal static class WpfUtils
    {
        /// <summary>
        /// Keyed by width + 10000 * height and created lazily. It is static and unsynchronized, so
        /// it must be used only from the UI thread.
        /// </summary>
        private static Dictionary<int, RenderTargetBitmap> _reusableRenderTargetBitmaps;


        /// <summary>
        /// Method returns a BitmapImage from the file.
        /// </summary>
        /// <param name="filePath">path to the image file</param>
        /// <returns>BitmapImage</returns>
        public static BitmapImage CreateBitmapImage(string filePath)
        {
            BitmapImage bitmapImage;

            // We need to load with a FileStream so the image is not kept locked.
            // By default BitmapImage keeps the source stream open unless the cache
            // option and stream creation options are specified.
            // http://msdn.microsoft.com/en-us/library/ms750613.aspx 
            // http://stackoverflow.com/questions/12255821/reading-an-image-file-locks-the-file-wpf
            // EndInit(..) is very slow without setting the 'BitmapCacheOption.OnLoad' property
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // OnLoad decodes the whole image during EndInit, so the stream can be closed as
                // the using block exits without keeping the file locked.
                bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
            }

            return bitmapImage;
        }

        /// <summary>
        /// Method converts provided ImageSource to RenderTargetBitmap with a size that is defined in that ImageSource (the same size as the image).
        /// </summary>
        /// <param name="imageSource">ImageSource</param>
        /// <param name="reuseBitmapDuringApplicationRun">when true, then the same RenderTargetBitmap object is used if it was already created for the same size</param>
        public static RenderTargetBitmap CreateRenderTargetBitmapFromImageSource(ImageSource imageSource, bool reuseBitmapDuringApplicationRun)
        {
            var imageSourceSize = GetImageSourceSize(imageSource);
            // Fractional sizes are rounded, and sizes that cannot be determined come back as 0,
            // which makes the overload return null.
            return CreateRenderTargetBitmapFromImageSource(imageSource, imageSourceSize.Width, imageSourceSize.Height, reuseBitmapDuringApplicationRun);
        }

        /// <summary>
        /// Method converts provided ImageSource to RenderTargetBitmap with the specified width and height.
        /// </summary>
        /// <param name="imageSource">ImageSource</param>
        /// <param name="width">target width</param>
        /// <param name="height">target height</param>
        /// <param name="reuseBitmapDuringApplicationRun">when true, then the same RenderTargetBitmap object is used if it was already created for the same size</param>
        public static RenderTargetBitmap CreateRenderTargetBitmapFromImageSource(ImageSource imageSource, int width, int height, bool reuseBitmapDuringApplicationRun)
        {
            // Image size can be 0 when we load textures in advance while loading the scene 
            if (width == 0 || height == 0)
                return null;

            // A reused bitmap is shared with earlier callers of the same size, so it must be
            // copied or consumed before the next call of that size.
            var renderTargetBitmap = CreateRenderTargetBitmap(width, height, reuseBitmapDuringApplicationRun);

            var image = new System.Windows.Controls.Image();
            image.Source = imageSource;
            // Measure and Arrange are needed because the Image is never put in a visual tree;
            // without layout it would render with zero size.
            image.Measure(new System.Windows.Size(width, height));
            image.Arrange(new System.Windows.Rect(0, 0, width, height));
            renderTargetBitmap.Render(image);

            return renderTargetBitmap;
        }

        /// <summary>
        /// Converts imageSource to RenderTargetBitmap with the specified with and height.
        /// We can also specify an optional Transform so we can render a part of the BitmapSource to the final RenderTargetBitmap.
        /// If transform is null, then Image control is used to render the bitmap (if Transform is null then this method just uses the previous method).
        /// </summary>
        /// <param name="imageSource">source ImageSource</param>
        /// <param name="width">target width</param>
        /// <param name="height">target height</param>
        /// <param name="transform">transform for override the texture mapping</param>
        /// <param name="reuseBitmapDuringApplicationRun">when true, then the same RenderTargetBitmap object is used if it was already created for the same size</param>
        public static RenderTargetBitmap CreateRenderTargetBitmapFromImageSource(ImageSource imageSource, int width, int height, Transform transform, bool reuseBitmapDuringApplicationRun)
        {
            // Returns null for zero sizes, so callers must handle a missing bitmap.
            if (width == 0 || height == 0)
                return null;

            var renderTargetBitmap = CreateRenderTargetBitmap(width, height, reuseBitmapDuringApplicationRun);

            if (transform != null)
            {
                // The transform on the brush lets only a part of the image, or a remapped image,
                // fill the target.
                var imageBrushTexture = new ImageBrush(imageSource);
                imageBrushTexture.Transform = transform;

                var rectTexture = new Rectangle();
                rectTexture.Width = width;
                rectTexture.Height = height; // Or use viewBox.Height;
                rectTexture.Fill = imageBrushTexture;

                rectTexture.Measure(new Size(width, height));
                rectTexture.Arrange(new Rect(0, 0, width, height));
                renderTargetBitmap.Render(rectTexture);
            }
            else
            {
                var image = new System.Windows.Controls.Image();
                image.Source = imageSource;

                image.Measure(new Size(width, height));
                image.Arrange(new Rect(0, 0, width, height));
                renderTargetBitmap.Render(image);
            }

            return renderTargetBitmap;
        }


        /// <summary>
        /// Converts provided UIElement to RenderTargetBitmap with the specified with and height.
        /// </summary>
        /// <param name="uiElement">UIElement</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="background">Background Brush</param>
        /// <param name="reuseBitmapDuringApplicationRun">when true then the same RenderTargetBitmap is reused </param>
        /// <returns>RenderTargetBitmap</returns>
        public static RenderTargetBitmap CreateRenderTargetBitmapFromUIElement(UIElement uiElement, int width, int height, Brush background, bool reuseBitmapDuringApplicationRun)
        {
            if (width == 0 || height == 0)
                return null;

            // Without a background the bitmap stays transparent where the element draws nothing.
            var renderTargetBitmap = CreateRenderTargetBitmap(width, height, reuseBitmapDuringApplicationRun, useTransparentBackground: background == null);

            if (background != null)
            {
                var backgroundRectangle = new Rectangle();
                backgroundRectangle.Width = width;
                backgroundRectangle.Height = height;
                backgroundRectangle.Fill = background;

                // An infinite measure lets the element take its desired size; Arrange then forces
                // it to width x height.
                backgroundRectangle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                backgroundRectangle.Arrange(new Rect(0, 0, width, height));
                renderTargetBitmap.Render(backgroundRectangle);
            }


            // The element is laid out again here, which can change its layout if it is also shown
            // on screen.
            uiElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            uiElement.Arrange(new Rect(0, 0, width, height));

            renderTargetBitmap.Render(uiElement);

            return renderTargetBitmap;
        }

        /// <summary>
        /// Method returns size of the ImageSource. If it cannot determine the size, then it returns 0 for width and height.
        /// It can determine the size for BitmapSource and DrawingImage and for any other ImageSource with specified Width and Height properties.
        /// </summary>
        /// <param name="imageSource">ImageSurce</param>
        /// <returns>image size or 0</returns>
        public static SharpDX.Size2 GetImageSourceSize(ImageSource imageSource)
        {
            int width, height;

            var bitmapSource = imageSource as BitmapSource;
            if (bitmapSource != null)
            {
                width = bitmapSource.PixelWidth;
                height = bitmapSource.PixelHeight;
            }
            else
            {
                // Width and Height are device-independent units, not pixels.
                double imageWidth = imageSource.Width;
                double imageHeight = imageSource.Height;
                // NaN or 0 means the size is unknown, so the code falls back to the drawing
                // bounds.
                if (imageWidth != 0 && !double.IsNaN(imageWidth) && imageHeight != 0 && !double.IsNaN(imageHeight))
                {
                    width = Convert.ToInt32(imageWidth);
                    height = Convert.ToInt32(imageHeight);
                }
                else
                {
                    var drawingImage = imageSource as DrawingImage;
                    if (drawingImage != null)
                    {
                        var rect = drawingImage.Drawing.Bounds;
                        // Convert.ToInt32 rounds to nearest even: a width of 10.5 becomes 10 and
                        // 11.5 becomes 12.
                        width = Convert.ToInt32(rect.Width);
                        height = Convert.ToInt32(rect.Height);
                    }
                    else
                    {
                        width = 0;
                        height = 0;
                    }
                }
            }

            return new SharpDX.Size2(width, height);
        }


        /// <summary>
        /// Method clears all RenderTargetBitmap that were cached for reuse.
        /// </summary>
        /// <param name="wasPrevAppDeactivated">if true, then this method is called because app was deactivated and we need to invoke GC.Collect - it make to the DXEngine look more responsive</param>
        public static void ClearReusableRenderTargetBitmaps(bool wasPrevAppDeactivated)
        {
            if (_reusableRenderTargetBitmaps != null && _reusableRenderTargetBitmaps.Count > 0)
            {
                _reusableRenderTargetBitmaps.Clear();

                // Clearing only drops references; the collect and finalizer passes make the freed
                // bitmap memory come back sooner.
                if (wasPrevAppDeactivated)
                {
                    // We must call this to free resources that are used from the RenderTargetBitmap
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                }
            }
        }

        /// <summary>
        /// Method creates a new RenderTargetBitmap with the specified width and height.
        /// If reuseBitmapDuringApplicationRun is true, then the resulting RenderTargetBitmap is cached with its width and height as a key.
        /// When this method is called for the same width and height, then the previously created and cached RenderTargetBitmap is returned.
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="reuseBitmapDuringApplicationRun">when true, then the same RenderTargetBitmap object is used if it was already created for the same size</param>
        /// <param name="useTransparentBackground"></param>
        /// <returns>RenderTargetBitmap</returns>
        public static RenderTargetBitmap CreateRenderTargetBitmap(int width, int height, bool reuseBitmapDuringApplicationRun, bool useTransparentBackground = true)
        {
            RenderTargetBitmap renderTargetBitmap; 
            if (reuseBitmapDuringApplicationRun)
            {
                // Test if we already have RenderTargetBitmap for the same size
                var key = width + 10000 * height;

                if (_reusableRenderTargetBitmaps == null)
                {
                    _reusableRenderTargetBitmaps = new Dictionary<int, RenderTargetBitmap>();
                }

                int reusableRenderTargetBitmapsCount = _reusableRenderTargetBitmaps.Count; 
                if (reusableRenderTargetBitmapsCount > 0)
                {
                    if (_reusableRenderTargetBitmaps.TryGetValue(key, out renderTargetBitmap))
                    {
                        // A key collision between sizes falls through to a new bitmap, which
                        // replaces the cached one under that key.
                        if (renderTargetBitmap.PixelWidth != width || renderTargetBitmap.PixelHeight != height)
                        {
                            // Not the same size
                            renderTargetBitmap = null;
                        }
                        else
                        {
                            // A reused bitmap still holds the previous render, so it is cleared
                            // first.
                            renderTargetBitmap.Clear(); // Make sure we do not already have some image drawn in the bitmap
                        }
                    }
                }
                else
                {
                    renderTargetBitmap = null;
                }


                if (renderTargetBitmap == null)
                {
                    renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                    // The cache is emptied once it holds more than 100 bitmaps, so it does not
                    // grow without bound; the new bitmap is then added to the empty cache.
                    if (reusableRenderTargetBitmapsCount > 100)
                        ClearReusableRenderTargetBitmaps(wasPrevAppDeactivated: true);
                    _reusableRenderTargetBitmaps[key] = renderTargetBitmap;
                }
            }
            else
            {
                renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            }

            return renderTargetBitmap;
        }


        /// <summary>
        /// Expects 4 bytes per pixel with rows packed tightly, so bytes.Length must be width *
        /// height * 4. Rows come out in reverse order and pixels within each row reversed, which
        /// turns the image by 180 degrees.
        /// </summary>
        public static byte[] FlipImageHorizontalAndVerticaly(byte[] bytes, int width, int height)
        {
            var newBytes = new byte[bytes.Length];
            
            int newByteIndex = 0; 
            for (int row = height - 1; row >= 0; row--)
            {
                int rowEndIndex = (row + 1) * width * 4 - 4;
                for (int col = 0; col < width; col++)
                {
                    newBytes[newByteIndex] = bytes[rowEndIndex];
                    newBytes[newByteIndex + 1] = bytes[rowEndIndex + 1];
                    newBytes[newByteIndex + 2] = bytes[rowEndIndex + 2];
                    newBytes[newByteIndex + 3] = bytes[rowEndIndex + 3];
                    
                    rowEndIndex -= 4;
                    newByteIndex += 4;
                }
            }

            return newBytes;
        }

        /// <summary>
        /// Same 4-byte packed layout; copies the rows in reverse order, so the image is mirrored
        /// top to bottom.
        /// </summary>
        public static byte[] FlipImageVerticaly(byte[] bytes, int width, int height)
        {
            var newBytes = new byte[bytes.Length];

            int newByteIndex = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                int rowStartIndex = row * width * 4;
                for (int col = 0; col < width; col++)
                {
                    newBytes[newByteIndex] = bytes[rowStartIndex];
                    newBytes[newByteIndex + 1] = bytes[rowStartIndex + 1];
                    newBytes[newByteIndex + 2] = bytes[rowStartIndex + 2];
                    newBytes[newByteIndex + 3] = bytes[rowStartIndex + 3];

                    rowStartIndex += 4;
                    newByteIndex += 4;
                }
            }

            return newBytes;
        }


        /// <summary>
        /// Keeps the row order and reverses the pixels within each row, so the image is mirrored
        /// left to right.
        /// </summary>
        public static byte[] FlipImageHorizontaly(byte[] bytes, int width, int height)
        {
            var newBytes = new byte[bytes.Length];

            int newByteIndex = 0;
            for (int row = 0; row < height; row++)
            {
                int rowEndIndex = (row + 1) * width * 4 - 4;
                for (int col = 0; col < width; col++)
                {
                    newBytes[newByteIndex] = bytes[rowEndIndex];
                    newBytes[newByteIndex + 1] = bytes[rowEndIndex + 1];
                    newBytes[newByteIndex + 2] = bytes[rowEndIndex + 2];
                    newBytes[newByteIndex + 3] = bytes[rowEndIndex + 3];

                    rowEndIndex -= 4;
                    newByteIndex += 4;
                }
            }

            return newBytes;
        }

        public static void WriteBitmapSourceToFile(BitmapSource bitmapSource, string filePath)
        {
            // FileMode.Create overwrites an existing file.
            using (FileStream fileStream = new FileStream(filePath, System.IO.FileMode.Create))
            {
                WriteBitmapSourceToStream(bitmapSource, fileStream);
            }
        }

        public static void WriteBitmapSourceToStream(BitmapSource bitmapSource, Stream stream)
        {
            var pngBitmapEncoder = new PngBitmapEncoder();
            var renderFrame = BitmapFrame.Create(bitmapSource);
            pngBitmapEncoder.Frames.Add(renderFrame);
            pngBitmapEncoder.Save(stream);
        }

        /// <summary>
        /// Returns the name (x:Name) of the material of the GeometryModel3D, or null.
        /// </summary>
        public static string ReadModelMaterialName(this Model3D model3D)
        {
            var geometryModel3D = model3D as GeometryModel3D;
            if (geometryModel3D == null || geometryModel3D.Material == null)
                return null;

            return Elvozo.Extensions.GetName(geometryModel3D.Material);
        }

        /// <summary>
        /// Returns the ImageBrush of the DiffuseMaterial (or of the first DiffuseMaterial with an ImageBrush in a MaterialGroup), or null.
        /// </summary>
        public static ImageBrush TryGetImageBrushFromMaterial(System.Windows.Media.Media3D.Material material)
        {
            if (material is DiffuseMaterial diffuseMaterial)
                return diffuseMaterial.Brush as ImageBrush;

            if (material is MaterialGroup materialGroup)
            {
                foreach (var childMaterial in materialGroup.Children)
                {
                    var imageBrush = TryGetImageBrushFromMaterial(childMaterial);
                    if (imageBrush != null)
                        return imageBrush;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the SpecularMaterial (the material itself or the first SpecularMaterial in a MaterialGroup), or null.
        /// </summary>
        public static SpecularMaterial GetSpecularMaterial(this System.Windows.Media.Media3D.Material material)
        {
            if (material is SpecularMaterial specularMaterial)
                return specularMaterial;

            if (material is MaterialGroup materialGroup)
            {
                foreach (var childMaterial in materialGroup.Children)
                {
                    var childSpecularMaterial = GetSpecularMaterial(childMaterial);
                    if (childSpecularMaterial != null)
                        return childSpecularMaterial;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the diffuse color of the material (the toolkit's ModelUtils.GetMaterialDiffuseColor: the color of the SolidColorBrush of the first DiffuseMaterial with the brush opacity), or defaultColor.
        /// </summary>
        public static Color GetDiffuseColor(this System.Windows.Media.Media3D.Material material, Color defaultColor)
        {
            return Elvozo.Utilities.ModelUtils.GetMaterialDiffuseColor(material, defaultColor);
        }

        /// <summary>
        /// Method creates a new RenderTargetBitmap from the provided brushes.
        /// The size of the RenderTargetBitmap is determined by the largest ImageBrush ImageSource.
        /// <para>
        /// This method is used to create Normal texture for Material used to render bump maps.
        /// </para>
        /// </summary>
        /// <param name="brushes">Brush objects (ImageBrush, TileBrush)</param>
        /// <returns>RenderTargetBitmap</returns>
        public static RenderTargetBitmap BitmapFromBrushes(params Brush[] brushes)
        {
            if (brushes == null || brushes.Length == 0)
                return null;

            // Starts at 1 so the bitmap always has a valid size, even when no brush is an
            // ImageBrush with a source.
            var width = 1;
            var height = 1;

            // Find the maximum width and height to know the size of the final texture
            for (int i = 0; i < brushes.Length; i++)
            {
                var imageBrush = brushes[i] as ImageBrush;

                if (imageBrush != null && imageBrush.ImageSource != null)
                {
                    // These are device-independent sizes, truncated to int, not pixel sizes.
                    var imageBrushWidth = (int)imageBrush.ImageSource.Width;
                    var imageBrushHeight = (int)imageBrush.ImageSource.Height;

                    if (width < imageBrushWidth)
                        width = imageBrushWidth;

                    if (height < imageBrushHeight)
                        height = imageBrushHeight;
                }
            }

            // Never reused from the cache; each call allocates a new bitmap.
            var renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

            // Brushes are drawn in array order, each one over the previous ones; later brushes
            // cover earlier ones except where they are transparent.
            for (int i = 0; i < brushes.Length; i++)
            {
                var rectTexture = new Rectangle()
                {
                    Width = width,
                    Height = height,
                    Fill = brushes[i]
                };

                rectTexture.Measure(new Size(width, height));
                rectTexture.Arrange(new Rect(0, 0, width, height));
                renderTargetBitmap.Render(rectTexture);
            }

            return renderTargetBitmap;
        }
    }
}
