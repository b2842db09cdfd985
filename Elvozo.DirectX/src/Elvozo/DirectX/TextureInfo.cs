using SharpDX.DXGI;

namespace Elvozo.DirectX
{
    /// <summary>
    /// TextureInfo describes a loaded texture: its size, format, DPI and transparency.
    /// </summary>
    public class TextureInfo
    {
        // Fields (and not properties) because the WIC loader passes Width, Height, DpiX and DpiY as out arguments.
        public int Width;
        public int Height;
        public double DpiX;
        public double DpiY;
        public Format Format;

        /// <summary>
        /// true when the texture has at least one pixel that is not fully opaque.
        /// </summary>
        public bool HasTransparency;

        /// <summary>
        /// true when the color values are premultiplied with alpha.
        /// </summary>
        public bool HasPremultipliedAlpha;
    }
}
