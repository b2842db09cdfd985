/*
 * Loads an image file through the WIC COM interfaces into a Direct3D 11 texture and returns a
 * shader resource view for it. It also fills a TextureInfo with the image's size, resolution,
 * format and alpha flags. LoadBitmapTexture first checks that the file exists. LoadBitmapSource
 * then decodes the first frame, converting it to premultiplied 32-bit BGRA when needed.
 * CreateShaderResourceView copies the pixels into a DataStream, can scan them for alpha, and
 * builds the texture and the view. One imaging factory is created on first use and shared through
 * a static field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Elvozo.DirectX;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

internal class WicTextureLoader
{
    /// <summary>
    /// Created on the first LoadBitmapSource call and reused for every later load.
    /// </summary>
    private static IWicImagingFactory imagingFactory;

    /// <summary>
    /// Loads a bitmap file with WIC and creates a ShaderResourceView from it.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="fileName">The full path to the file you want to load.</param>
    /// <param name="convertTo32bppPRGBA">if true, then the bitmap is converted to a premultiplied 32 bpp format</param>
    /// <param name="generateMipMaps">if true, then mip-map levels are generated for the texture</param>
    /// <param name="checkTransparency">if true, then the pixels are checked for transparency; otherwise the texture is marked as transparent</param>
    /// <param name="textureInfo">texture info</param>
    /// <returns>ShaderResourceView created from the file.</returns>
    /// <exception cref="FileNotFoundException">when the file does not exist</exception>
    public static ShaderResourceView LoadBitmapTexture(Device device, string fileName, bool convertTo32bppPRGBA, bool generateMipMaps, bool checkTransparency, out TextureInfo textureInfo)
    {
        // Declared outside the try so the finally can release whichever COM object
        // LoadBitmapSource returned: the decoded frame or the format converter.
        IWicBitmapSource bitmapSource = null;

        // Checked before any COM call, so a missing file raises FileNotFoundException with the
        // path instead of a WIC error.
        if (!File.Exists(fileName))
            throw new FileNotFoundException("Cannot load bitmap file because file does not exist: " + fileName, fileName);

        bool hasTransparency;
        ShaderResourceView shaderResourceView;

        try
        {
            bitmapSource = LoadBitmapSource(fileName, convertTo32bppPRGBA, out textureInfo);
            shaderResourceView = CreateShaderResourceView(device, bitmapSource, textureInfo.Width, textureInfo.Height, textureInfo.Format, generateMipMaps, checkTransparency, out hasTransparency);
            // Set here because LoadBitmapSource fills only size, resolution, format and the
            // premultiplied flag; when checkTransparency is false this becomes true.
            textureInfo.HasTransparency = hasTransparency;
        }
        finally
        {
            // Runs even if texture creation throws. By this point the pixels have already been
            // copied out, so the source is no longer needed.
            if (bitmapSource != null)
                Marshal.ReleaseComObject(bitmapSource);
        }

        return shaderResourceView;
    }

    private static IWicBitmapSource LoadBitmapSource(string fileName, bool convertTo32bppPRGBA, out TextureInfo textureInfo)
    {
        if (imagingFactory == null)
            imagingFactory = (IWicImagingFactory)new WicImagingFactory();

        // Only frame 0 is decoded, so a multi-frame GIF or TIFF yields just its first image.
        IWicBitmapFrame bitmapFrame = imagingFactory.CreateDecoderFromFilename(fileName, IntPtr.Zero, WicAccess.GenericRead, WicDecodeOptions.CacheOnLoad).GetFrame(0);

        Guid pixelFormat = bitmapFrame.GetPixelFormat();
        Format dxgiFormat = WicPixelFormats.GetFormatFromGuid(pixelFormat);

        textureInfo = new TextureInfo();
        textureInfo.Format = dxgiFormat;
        bitmapFrame.GetSize(out textureInfo.Width, out textureInfo.Height);
        bitmapFrame.GetResolution(out textureInfo.DpiX, out textureInfo.DpiY);
        textureInfo.HasPremultipliedAlpha = pixelFormat == WicPixelFormats.Format32bppPBGRA || pixelFormat == WicPixelFormats.Format32bppPRGBA;

        // The frame is returned unchanged only when its format maps to a DXGI format and no
        // conversion is required. For example, with convertTo32bppPRGBA true, a 32bppPBGRA file
        // still goes to the converter, because only 32bppPRGBA passes.
        if (dxgiFormat != Format.Unknown && (!convertTo32bppPRGBA || pixelFormat == WicPixelFormats.Format32bppPRGBA))
            return bitmapFrame;

        // Convert to a premultiplied 32 bpp format
        IWicFormatConverter formatConverter = imagingFactory.CreateFormatConverter();
        // Converts to 32bppPBGRA, which matches the B8G8R8A8_UNorm format set below; no dithering
        // or palette is used.
        formatConverter.Initialize(bitmapFrame, WicPixelFormats.Format32bppPBGRA, WicDitherOptions.None, null, 0d, WicPalette.None);
        // Only the converter is handed back, so the frame reference is released here; the caller's
        // finally releases the converter.
        Marshal.ReleaseComObject(bitmapFrame);

        dxgiFormat = Format.B8G8R8A8_UNorm;
        textureInfo.Format = dxgiFormat;
        textureInfo.HasPremultipliedAlpha = true;

        return formatConverter;
    }

    private static ShaderResourceView CreateShaderResourceView(Device device, IWicBitmapSource bitmapSource, int textureWidth, int textureHeight, Format dxgiFormat, bool generateMipMaps, bool checkTransparency, out bool hasTransparency)
    {
        var texture2dDescription = new Texture2DDescription
        {
            Width = textureWidth,
            Height = textureHeight,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0),
            CpuAccessFlags = CpuAccessFlags.None,
            Format = dxgiFormat
        };

        // rowBytes is a tightly packed stride. For example, a 256-pixel-wide B8G8R8A8 image has 4
        // bytes per pixel and 1024 bytes per row, so 256 rows need a 262144-byte stream.
        int bytesPerPixel = FormatHelper.SizeOfInBytes(dxgiFormat);
        int rowBytes = textureWidth * bytesPerPixel;

        var dataStream = new DataStream(textureHeight * rowBytes, true, true);

        Texture2D texture;
        ShaderResourceView shaderResourceView;

        try
        {
            // A zero rectangle pointer makes WIC copy the whole bitmap into the stream, using
            // rowBytes per row.
            bitmapSource.CopyPixels(IntPtr.Zero, rowBytes, (int)dataStream.Length, dataStream.DataPointer);

            // The alpha offset of bytesPerPixel - 1 treats the last byte of each pixel as alpha,
            // as in 8-bit BGRA or RGBA.
            if (checkTransparency)
                hasTransparency = TextureLoader.HasTransparentPixelsInMemory(dataStream.DataPointer, textureWidth, textureHeight, rowBytes, bytesPerPixel - 1, bytesPerPixel);
            else
                hasTransparency = true;

            var dataRectangle = new DataRectangle(dataStream.DataPointer, rowBytes);

            if (generateMipMaps)
            {
                // MipLevels 0 requests a full mip chain. The initial data is uploaded later with
                // UpdateSubresource, and GenerateMips fills the smaller levels.
                texture2dDescription.MipLevels = 0;
                texture2dDescription.Usage = ResourceUsage.Default;
                texture2dDescription.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
                texture2dDescription.OptionFlags = ResourceOptionFlags.GenerateMipMaps; // GenerateMipMaps also requires RenderTarget

                texture = new Texture2D(device, texture2dDescription);
            }
            else
            {
                texture2dDescription.MipLevels = 1;
                texture2dDescription.Usage = ResourceUsage.Default;
                texture2dDescription.BindFlags = BindFlags.ShaderResource;
                texture2dDescription.OptionFlags = ResourceOptionFlags.None;

                texture = new Texture2D(device, texture2dDescription, new[] { dataRectangle });
            }

            var shaderResourceViewDescription = new ShaderResourceViewDescription
            {
                Format = texture2dDescription.Format,
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource
                {
                    MipLevels = generateMipMaps ? -1 : 1,
                    MostDetailedMip = 0
                }
            };

            shaderResourceView = new ShaderResourceView(device, texture, shaderResourceViewDescription);

            if (generateMipMaps)
            {
                // Wraps the same pixel buffer and must be used before the finally disposes
                // dataStream.
                var dataBox = new DataBox(dataStream.DataPointer, rowBytes, (int)dataStream.Length);

                device.ImmediateContext.UpdateSubresource(dataBox, texture, 0);
                device.ImmediateContext.GenerateMips(shaderResourceView);
            }
        }
        finally
        {
            dataStream.Dispose();
        }

        // The view keeps its own reference to the texture, so it stays usable after this local
        // texture object is disposed.
        texture.Dispose();

        return shaderResourceView;
    }
}
