/*
 * Compares WPF materials and brushes, detects transparency, and measures or transforms texture
 * coordinates. MaterialsAreEqual checks the runtime type first, compares the fields of each
 * material kind, recurses into MaterialGroup children, and calls BrushesAreEqual for brushes.
 * UsesAlphaChannel also recurses into groups and, for image brushes, inspects only the pixel
 * format through ImageSourceHasAlphaChannel. The texture coordinate helpers clamp their count to
 * the collection size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Helpers for WPF materials and texture coordinates used when WPF models are converted to DXEngine objects.
    /// </summary>
    public static class MaterialUtils
    {
        /// <summary>
        /// Returns true when both materials are the same object or are the same kind of material with the same brush and color.
        /// </summary>
        public static bool MaterialsAreEqual(System.Windows.Media.Media3D.Material material1, System.Windows.Media.Media3D.Material material2)
        {
            // This also returns true when both arguments are null.
            if (ReferenceEquals(material1, material2))
                return true;

            // Because both runtime types must match, the casts below cannot fail.
            if (material1 == null || material2 == null || material1.GetType() != material2.GetType())
                return false;

            if (material1 is DiffuseMaterial diffuseMaterial1)
            {
                var diffuseMaterial2 = (DiffuseMaterial)material2;
                return diffuseMaterial1.Color == diffuseMaterial2.Color && diffuseMaterial1.AmbientColor == diffuseMaterial2.AmbientColor && BrushesAreEqual(diffuseMaterial1.Brush, diffuseMaterial2.Brush);
            }

            if (material1 is SpecularMaterial specularMaterial1)
            {
                var specularMaterial2 = (SpecularMaterial)material2;
                // SpecularPower is compared with exact double equality, so 40 and 40.0000001 are
                // treated as different.
                return specularMaterial1.Color == specularMaterial2.Color && specularMaterial1.SpecularPower == specularMaterial2.SpecularPower && BrushesAreEqual(specularMaterial1.Brush, specularMaterial2.Brush);
            }

            if (material1 is EmissiveMaterial emissiveMaterial1)
            {
                var emissiveMaterial2 = (EmissiveMaterial)material2;
                return emissiveMaterial1.Color == emissiveMaterial2.Color && BrushesAreEqual(emissiveMaterial1.Brush, emissiveMaterial2.Brush);
            }

            if (material1 is MaterialGroup materialGroup1)
            {
                var materialGroup2 = (MaterialGroup)material2;
                // Children are compared in order, so groups holding [A, B] and [B, A] are not
                // equal.
                if (materialGroup1.Children.Count != materialGroup2.Children.Count)
                    return false;

                for (int i = 0; i < materialGroup1.Children.Count; i++)
                {
                    if (!MaterialsAreEqual(materialGroup1.Children[i], materialGroup2.Children[i]))
                        return false;
                }

                return true;
            }

            // Any other Material subclass counts as different unless both arguments are the same
            // reference.
            return false;
        }

        private static bool BrushesAreEqual(Brush brush1, Brush brush2)
        {
            if (ReferenceEquals(brush1, brush2))
                return true;

            // Only the color and opacity are compared; brush transforms are ignored.
            if (brush1 is SolidColorBrush solidColorBrush1 && brush2 is SolidColorBrush solidColorBrush2)
                return solidColorBrush1.Color == solidColorBrush2.Color && solidColorBrush1.Opacity == solidColorBrush2.Opacity;

            // Image brushes are equal only when they share the same ImageSource object, so two
            // bitmaps loaded separately from the same file count as different.
            if (brush1 is ImageBrush imageBrush1 && brush2 is ImageBrush imageBrush2)
                return ReferenceEquals(imageBrush1.ImageSource, imageBrush2.ImageSource) && imageBrush1.Opacity == imageBrush2.Opacity;

            // This covers gradient brushes, mismatched brush kinds and a null brush paired with a
            // non-null one; unless they share a reference, such brushes count as different.
            return false;
        }

        /// <summary>
        /// Returns true when the material is (partially) transparent: its brush has opacity below 1, its color has alpha below 255 or its image has an alpha channel.
        /// </summary>
        public static bool UsesAlphaChannel(System.Windows.Media.Media3D.Material material)
        {
            // A group counts as transparent if any of its children does, and an empty group does
            // not.
            if (material is MaterialGroup materialGroup)
            {
                foreach (var childMaterial in materialGroup.Children)
                {
                    if (UsesAlphaChannel(childMaterial))
                        return true;
                }

                return false;
            }

            Brush brush;
            // SpecularMaterial and any other material kind are never reported as transparent.
            if (material is DiffuseMaterial diffuseMaterial)
                brush = diffuseMaterial.Brush;
            else if (material is EmissiveMaterial emissiveMaterial)
                brush = emissiveMaterial.Brush;
            else
                return false;

            if (brush == null)
                return false;

            // Opacity is checked for every brush kind before its colors, so an opaque image with
            // Opacity 0.5 still returns true.
            if (brush.Opacity < 1)
                return true;

            if (brush is SolidColorBrush solidColorBrush)
                return solidColorBrush.Color.A < 255;

            // A single stop with alpha below 255 is enough, for example one stop at #80FFFFFF.
            if (brush is GradientBrush gradientBrush)
            {
                foreach (var gradientStop in gradientBrush.GradientStops)
                {
                    if (gradientStop.Color.A < 255)
                        return true;
                }

                return false;
            }

            if (brush is ImageBrush imageBrush)
                return ImageSourceHasAlphaChannel(imageBrush.ImageSource);

            return false;
        }

        /// <summary>
        /// Returns true when the pixel format of the image has an alpha channel (the pixels are not read).
        /// </summary>
        internal static bool ImageSourceHasAlphaChannel(ImageSource imageSource)
        {
            // ImageSources that are not BitmapSource, such as a DrawingImage, always return false.
            var bitmapSource = imageSource as BitmapSource;
            if (bitmapSource == null)
                return false;

            var format = bitmapSource.Format;
            return format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32 || format == PixelFormats.Prgba64 || format == PixelFormats.Rgba64 ||
                   format == PixelFormats.Prgba128Float || format == PixelFormats.Rgba128Float;
        }

        /// <summary>
        /// Returns the bounds of the first count texture coordinates (Rect.Empty when there are none).
        /// </summary>
        public static Rect GetTextureCoordinatesBounds(this PointCollection textureCoordinates, int count)
        {
            if (textureCoordinates == null || count <= 0)
                return Rect.Empty;

            // The count is clamped to the collection size, so asking for 10 coordinates from a
            // collection of 4 uses all 4.
            count = System.Math.Min(count, textureCoordinates.Count);
            if (count == 0)
                return Rect.Empty;

            // For example, (0,0), (1,0.5) and (0.25,1) give Rect(0, 0, 1, 1). A single point gives
            // a zero-size rect at that point.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                var point = textureCoordinates[i];

                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }

            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        public static IList<Point> ToPointsList(this PointCollection points)
        {
            // The result is a new list, so later changes to the PointCollection do not affect it;
            // null stays null.
            return points == null ? null : new List<Point>(points);
        }

        /// <summary>
        /// Returns the first count texture coordinates transformed by the texture view port (offsetX, offsetY, scaleX, scaleY): (u + offsetX) * scaleX, (v + offsetY) * scaleY.
        /// The view port is the one returned by WpfMaterial.GetAbsoluteMappingViewPort.
        /// </summary>
        public static IList<Point> GetTransformedTextureCoordinates(this IList<Point> textureCoordinates, int count, double offsetX, double offsetY, double scaleX, double scaleY)
        {
            count = System.Math.Min(count, textureCoordinates.Count);

            var transformedTextureCoordinates = new Point[count];
            for (int i = 0; i < count; i++)
            {
                var point = textureCoordinates[i];
                // The offset is added before scaling. For example, u = 0.25 with offsetX 0.5 and
                // scaleX 2 gives (0.25 + 0.5) * 2 = 1.5.
                transformedTextureCoordinates[i] = new Point((point.X + offsetX) * scaleX, (point.Y + offsetY) * scaleY);
            }

            return transformedTextureCoordinates;
        }

        public static bool IsEmptyOrZeroSize(this Rect3D rect3D)
        {
            // All three sizes must be zero, so a flat box of 2 x 3 x 0 does not count as zero
            // size.
            return rect3D.IsEmpty || (rect3D.SizeX == 0 && rect3D.SizeY == 0 && rect3D.SizeZ == 0);
        }
    }
}
