using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IPixelMaterial is implemented by materials that render each position as a pixel (point).
    /// </summary>
    public interface IPixelMaterial
    {
        /// <summary>
        /// Gets the color of the pixels.
        /// </summary>
        Color4 PixelColor { get; }

        /// <summary>
        /// Gets the size of the pixels.
        /// </summary>
        float PixelSize { get; }

        /// <summary>
        /// Gets a boolean that specifies if PixelSize is in world units (otherwise in screen units).
        /// </summary>
        bool IsWorldSize { get; }

        /// <summary>
        /// Gets a boolean that specifies if the pixels are rendered as circles.
        /// </summary>
        bool IsCircularPixel { get; }

        /// <summary>
        /// Gets the size of a textured pixel (Size2.Empty when the pixel is sized by PixelSize).
        /// </summary>
        Size2 TextureSize { get; }
    }
}
