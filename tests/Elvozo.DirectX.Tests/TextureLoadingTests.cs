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
    }
}
