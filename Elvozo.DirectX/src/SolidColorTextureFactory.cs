/*
 * Builds a one-pixel texture holding a single color and returns a shader resource view over it, so
 * a plain color can be bound wherever a shader expects a texture.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Elvozo.DirectX;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Color4 = SharpDX.Color4;

internal static class SolidColorTextureFactory
{
    public static unsafe ShaderResourceView CreateSolidColorView(Color4 color, DXDevice dxDevice)
    {
        var textureDescription = new Texture2DDescription
        {
            Width = 1,
            Height = 1,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0),
            Format = Format.B8G8R8A8_UNorm,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None
        };

        // pixel, must be sent as an array of 32-bit type
        var pixels = stackalloc byte[4];
        // Channels are written in blue, green, red, alpha order to match the B8G8R8A8 format; each
        // 0..1 value is scaled to 255 and truncated, so 0.5 becomes 127.
        pixels[0] = (byte)(255 * color.Blue); // Blue
        pixels[1] = (byte)(255 * color.Green); // Green
        pixels[2] = (byte)(255 * color.Red); // Red
        pixels[3] = (byte)(255 * color.Alpha); // Alpha

        // One pixel of four bytes gives a row pitch and a slice pitch of 4.
        var dataBox = new DataBox(new IntPtr(pixels), 4, 4); // the row-pitch must be equal the number of data-bytes per row => number of bytes per color * number of colors

        var dstTexture = new Texture2D(dxDevice.Device, textureDescription, new[] { dataBox });

        var shaderResourceViewDescription = new ShaderResourceViewDescription
        {
            Format = textureDescription.Format,
            Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
            Texture2D = { MipLevels = 1, MostDetailedMip = 0 }
        };

        var returnShaderResourceView = new ShaderResourceView(dxDevice.Device, dstTexture, shaderResourceViewDescription);
        // The view keeps its own reference to the texture, so the local texture reference is
        // released here; the caller owns the returned view and must dispose it.
        dstTexture.Dispose();

        return returnShaderResourceView;
    }
}
