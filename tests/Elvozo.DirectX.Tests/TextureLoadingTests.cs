using System;
using SharpDX.DXGI;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Texture loading: the WIC pixel format of a decoded image selects the DXGI format of the texture.
    public class TextureLoadingTests
    {
        [Theory]
        [InlineData("6fddc324-4e03-4bfe-b185-3d77768dc90f", Format.B8G8R8A8_UNorm)] // 32bppBGRA
        [InlineData("6fddc324-4e03-4bfe-b185-3d77768dc910", Format.B8G8R8A8_UNorm)] // 32bppPBGRA
        [InlineData("f5c7ad2d-6a8d-43dd-a7a8-a29935261ae9", Format.R8G8B8A8_UNorm)] // 32bppRGBA
        [InlineData("3cc4a650-a527-4d37-a916-3142c7ebedba", Format.R8G8B8A8_UNorm)] // 32bppPRGBA
        [InlineData("6fddc324-4e03-4bfe-b185-3d77768dc90e", Format.B8G8R8X8_UNorm)] // 32bppBGR
        [InlineData("6fddc324-4e03-4bfe-b185-3d77768dc908", Format.R8_UNorm)]       // 8bppGray
        [InlineData("e6cd0116-eeba-4161-aa85-27dd9fb3a895", Format.A8_UNorm)]       // 8bppAlpha
        [InlineData("6fddc324-4e03-4bfe-b185-3d77768dc90d", Format.Unknown)]        // 24bppRGB: converted to 32bppPBGRA
        [InlineData("6fddc324-4e03-4bfe-b185-3d77768dc904", Format.Unknown)]        // 8bppIndexed: converted to 32bppPBGRA
        public void WicPixelFormat_SelectsTheDxgiFormatWithTheSameChannelOrder(string wicPixelFormat, Format expectedFormat)
        {
            Assert.Equal(expectedFormat, WicPixelFormats.GetFormatFromGuid(new Guid(wicPixelFormat)));
        }

        // A 3x3 BGRA image with 4 bytes of row padding (stride 16); the padding bytes are 0 and must be skipped.
        [Theory]
        [InlineData(-1, -1, false)]
        [InlineData(0, 0, true)]
        [InlineData(2, 0, true)]
        [InlineData(1, 1, true)]
        [InlineData(2, 2, true)]
        public void HasTransparentPixels_FindsAnyPixelWithAlphaBelow255(int transparentX, int transparentY, bool expectedHasTransparency)
        {
            const int width = 3, height = 3, stride = 16;

            var textureBytes = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                    textureBytes[y * stride + x * 4 + 3] = (byte)(x == transparentX && y == transparentY ? 254 : 255);
            }

            Assert.Equal(expectedHasTransparency, TextureLoader.HasTransparentPixels(textureBytes, width, height, stride));
        }
    }
}
