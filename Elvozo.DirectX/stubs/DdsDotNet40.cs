// Stand-in: a small DDS texture loader in place of the DDS loading library the engine used (not available as a package).
// It loads 2D textures (with mip maps) from DDS files with a DX10 header or with the common legacy pixel formats
// (DXT1-5, ATI1/ATI2, 32-bit RGBA/BGRA/BGRX, 8-bit luminance and alpha, 64/128-bit float). Cube maps, volume textures and texture arrays are not supported.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.Direct3D11.Resource;

/// <summary>
/// Reads a DDS file in one pass: the format comes from the DX10 extension header or from
/// GetLegacyFormat, then GetSurfaceInfo sizes each mip level so that a DataBox can point straight
/// into the pinned file bytes, and from these an immutable Texture2D and its ShaderResourceView are
/// created.
/// </summary>
internal static class DdsDotNet40
{
    /// <summary>
    /// How the alpha channel of the texture is to be interpreted (values as in the DX10 header miscFlags2).
    /// </summary>
    public enum DdsAlphaMode
    {
        /// <summary>
        /// GetLegacyFormat leaves Unknown for the formats whose pixel format does not imply an
        /// alpha mode.
        /// </summary>
        Unknown = 0,
        Straight = 1,
        Premultiplied = 2,
        Opaque = 3,
        Custom = 4
    }

    private const uint DdsMagic = 0x20534444; // "DDS "
    /// <summary>
    /// Both the length of the header after the magic and the value that the header's own size field
    /// must hold; both are checked before any field is read.
    /// </summary>
    private const int HeaderSize = 124;
    private const int Dx10HeaderSize = 20;

    private const uint PixelFormatAlphaPixels = 0x1;
    private const uint PixelFormatAlpha = 0x2;
    private const uint PixelFormatFourCC = 0x4;
    private const uint PixelFormatRgb = 0x40;
    private const uint PixelFormatLuminance = 0x20000;

    private const uint Caps2CubeMap = 0x200;
    private const uint Caps2Volume = 0x200000;

    /// <summary>
    /// The resource dimension value that a DX10 header must hold for a plain 2D texture.
    /// </summary>
    private const int ResourceDimensionTexture2D = 3;
    private const uint MiscFlagTextureCube = 0x4;

    /// <summary>
    /// Loads the DDS file with all its mip levels into an immutable Texture2D and creates its ShaderResourceView
    /// (maxsize is not used: the engine passes 0, which loads all levels).
    /// </summary>
    public static void CreateDDSTextureFromFile(Device device, DeviceContext deviceContext, string fileName,
                                                out Resource texture, out ShaderResourceView textureView, int maxsize,
                                                out DdsAlphaMode alphaMode, out Format format, out Size2 textureSize)
    {
        // The mip data is not copied into separate arrays: the DataBoxes built later point into
        // this array, so it must stay pinned until the Texture2D has been created.
        byte[] fileBytes = File.ReadAllBytes(fileName);

        // A valid file has at least 128 bytes: the 4-byte magic and the 124-byte header.
        if (fileBytes.Length < 4 + HeaderSize || BitConverter.ToUInt32(fileBytes, 0) != DdsMagic || BitConverter.ToUInt32(fileBytes, 4) != HeaderSize)
            throw new InvalidDataException("Not a valid DDS file: " + fileName);

        // Offsets are those of the DDS header plus the 4-byte magic; the pixel format block begins
        // at 76, so its flags are at 80, its FourCC at 84 and its masks at 92 to 104.
        int height         = (int)BitConverter.ToUInt32(fileBytes, 12);
        int width          = (int)BitConverter.ToUInt32(fileBytes, 16);
        int mipMapCount    = (int)BitConverter.ToUInt32(fileBytes, 28);
        uint pfFlags       = BitConverter.ToUInt32(fileBytes, 80);
        uint fourCC        = BitConverter.ToUInt32(fileBytes, 84);
        uint rgbBitCount   = BitConverter.ToUInt32(fileBytes, 88);
        uint rMask         = BitConverter.ToUInt32(fileBytes, 92);
        uint gMask         = BitConverter.ToUInt32(fileBytes, 96);
        uint bMask         = BitConverter.ToUInt32(fileBytes, 100);
        uint aMask         = BitConverter.ToUInt32(fileBytes, 104);
        uint caps2         = BitConverter.ToUInt32(fileBytes, 112);

        int dataOffset = 4 + HeaderSize;

        // With the DX10 FourCC, a further 20-byte header holds the DXGI format directly, and the
        // pixel data begins after it.
        if ((pfFlags & PixelFormatFourCC) != 0 && fourCC == MakeFourCC('D', 'X', '1', '0'))
        {
            if (fileBytes.Length < dataOffset + Dx10HeaderSize)
                throw new InvalidDataException("Not a valid DDS file (DX10 header is missing): " + fileName);

            // Any DXGI value is accepted here; GetSurfaceInfo throws later when it finds neither a
            // block size nor a positive bit size for it.
            format                 = (Format)BitConverter.ToUInt32(fileBytes, dataOffset);
            int resourceDimension  = (int)BitConverter.ToUInt32(fileBytes, dataOffset + 4);
            uint miscFlag          = BitConverter.ToUInt32(fileBytes, dataOffset + 8);
            int arraySize          = (int)BitConverter.ToUInt32(fileBytes, dataOffset + 12);
            uint miscFlags2        = BitConverter.ToUInt32(fileBytes, dataOffset + 16);

            if (resourceDimension != ResourceDimensionTexture2D || (miscFlag & MiscFlagTextureCube) != 0 || arraySize > 1)
                throw new NotSupportedException("Only 2D DDS textures are supported: " + fileName);

            // The alpha mode is kept in the low three bits, so a miscFlags2 of 2 gives
            // Premultiplied.
            alphaMode = (DdsAlphaMode)(miscFlags2 & 0x7);
            dataOffset += Dx10HeaderSize;
        }
        else
        {
            // Legacy files mark cube maps and volume textures in caps2, and both are rejected.
            if ((caps2 & (Caps2CubeMap | Caps2Volume)) != 0)
                throw new NotSupportedException("Only 2D DDS textures are supported: " + fileName);

            format = GetLegacyFormat(pfFlags, fourCC, rgbBitCount, rMask, gMask, bMask, aMask, out alphaMode);

            if (format == Format.Unknown)
                throw new NotSupportedException("Unsupported DDS pixel format: " + fileName);
        }

        // A mip count of 0 is read as one level, so the loop below always fills at least one
        // DataBox.
        if (mipMapCount < 1)
            mipMapCount = 1;

        // An immutable texture must get its data at creation, so every mip level needs a DataBox.
        var textureDescription = new Texture2DDescription()
        {
            Width = width,
            Height = height,
            MipLevels = mipMapCount,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable,
            BindFlags = BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None
        };

        // The GCHandle is freed in the finally block, also when a level is too short or texture
        // creation throws.
        var fileBytesHandle = GCHandle.Alloc(fileBytes, GCHandleType.Pinned);

        try
        {
            IntPtr dataPointer = fileBytesHandle.AddrOfPinnedObject();

            // The mip levels follow each other in the file, the biggest first.
            var dataBoxes = new DataBox[mipMapCount];
            int offset = dataOffset;
            int mipWidth = width;
            int mipHeight = height;

            for (int i = 0; i < mipMapCount; i++)
            {
                // Example for BC1 at 256x128: 64 blocks across give a rowPitch of 512 bytes, and
                // 32 block rows give a slicePitch of 16384 bytes; the next level is 128x64.
                GetSurfaceInfo(mipWidth, mipHeight, format, out int rowPitch, out int slicePitch);

                // Each level is checked against the file length before its box is made, so a
                // truncated file throws before any DirectX object exists.
                if (offset + slicePitch > fileBytes.Length)
                    throw new InvalidDataException("DDS file is too short: " + fileName);

                dataBoxes[i] = new DataBox(dataPointer + offset, rowPitch, slicePitch);
                offset += slicePitch;

                // Halving rounds down and never goes below 1: 5x3 becomes 2x1, then 1x1.
                mipWidth = Math.Max(1, mipWidth / 2);
                mipHeight = Math.Max(1, mipHeight / 2);
            }

            var texture2D = new Texture2D(device, textureDescription, dataBoxes);

            try
            {
                // When the view cannot be created, the texture is disposed and the exception
                // rethrown, so the caller gets either both objects or neither.
                textureView = new ShaderResourceView(device, texture2D);
            }
            catch
            {
                texture2D.Dispose();
                throw;
            }

            texture = texture2D;
        }
        finally
        {
            fileBytesHandle.Free();
        }

        // Only the size of the top level is reported.
        textureSize = new Size2(width, height);
    }

    private static uint MakeFourCC(char c0, char c1, char c2, char c3)
    {
        // The first character goes in the lowest byte, so on a little-endian machine the value
        // equals the one BitConverter reads from these four bytes in the file.
        return (uint)c0 | ((uint)c1 << 8) | ((uint)c2 << 16) | ((uint)c3 << 24);
    }

    /// <summary>
    /// Returns Format.Unknown for any unmatched layout, and the caller turns this into a
    /// NotSupportedException.
    /// </summary>
    private static Format GetLegacyFormat(uint pfFlags, uint fourCC, uint rgbBitCount, uint rMask, uint gMask, uint bMask, uint aMask, out DdsAlphaMode alphaMode)
    {
        alphaMode = DdsAlphaMode.Unknown;

        if ((pfFlags & PixelFormatFourCC) != 0)
        {
            if (fourCC == MakeFourCC('D', 'X', 'T', '1')) return Format.BC1_UNorm;
            if (fourCC == MakeFourCC('D', 'X', 'T', '3')) return Format.BC2_UNorm;
            if (fourCC == MakeFourCC('D', 'X', 'T', '5')) return Format.BC3_UNorm;

            // DXT2 and DXT4 use the BC2 and BC3 block layouts, with premultiplied colors.
            if (fourCC == MakeFourCC('D', 'X', 'T', '2'))
            {
                alphaMode = DdsAlphaMode.Premultiplied;
                return Format.BC2_UNorm;
            }

            if (fourCC == MakeFourCC('D', 'X', 'T', '4'))
            {
                alphaMode = DdsAlphaMode.Premultiplied;
                return Format.BC3_UNorm;
            }

            // One- and two-channel block formats have no alpha, so they are reported as opaque.
            if (fourCC == MakeFourCC('A', 'T', 'I', '1') || fourCC == MakeFourCC('B', 'C', '4', 'U'))
            {
                alphaMode = DdsAlphaMode.Opaque;
                return Format.BC4_UNorm;
            }

            if (fourCC == MakeFourCC('A', 'T', 'I', '2') || fourCC == MakeFourCC('B', 'C', '5', 'U'))
            {
                alphaMode = DdsAlphaMode.Opaque;
                return Format.BC5_UNorm;
            }

            // D3DFORMAT values that are written as FourCC
            switch (fourCC)
            {
                // These FourCC values are plain numbers and are compared as they are, without
                // MakeFourCC.
                case 36:  return Format.R16G16B16A16_UNorm;
                case 113: return Format.R16G16B16A16_Float;
                case 116: return Format.R32G32B32A32_Float;
            }

            return Format.Unknown;
        }

        // Only 32-bit RGB layouts are matched; other bit counts go on to the luminance and alpha
        // checks and end as Unknown.
        if ((pfFlags & PixelFormatRgb) != 0 && rgbBitCount == 32)
        {
            // Red in the lowest byte is the RGBA byte order in memory.
            if (rMask == 0x000000ff && gMask == 0x0000ff00 && bMask == 0x00ff0000 && aMask == 0xff000000)
                return Format.R8G8B8A8_UNorm;

            // For the BGR masks, alpha is used only when the AlphaPixels flag is set and the alpha
            // mask covers the top byte; otherwise the fourth byte is ignored and the texture is
            // opaque.
            if (rMask == 0x00ff0000 && gMask == 0x0000ff00 && bMask == 0x000000ff)
            {
                if ((pfFlags & PixelFormatAlphaPixels) != 0 && aMask == 0xff000000)
                    return Format.B8G8R8A8_UNorm;

                alphaMode = DdsAlphaMode.Opaque;
                return Format.B8G8R8X8_UNorm;
            }

            return Format.Unknown;
        }

        if ((pfFlags & PixelFormatLuminance) != 0 && rgbBitCount == 8)
        {
            alphaMode = DdsAlphaMode.Opaque;
            return Format.R8_UNorm;
        }

        // For an alpha-only format the alpha mode stays Unknown.
        if ((pfFlags & PixelFormatAlpha) != 0 && rgbBitCount == 8)
            return Format.A8_UNorm;

        return Format.Unknown;
    }

    /// <summary>
    /// The pitches must match the layout of the file data exactly, because the mip offsets in
    /// CreateDDSTextureFromFile are summed from slicePitch.
    /// </summary>
    private static void GetSurfaceInfo(int width, int height, Format format, out int rowPitch, out int slicePitch)
    {
        int blockSize = 0;

        switch (format)
        {
            case Format.BC1_UNorm:
            case Format.BC1_UNorm_SRgb:
            case Format.BC4_UNorm:
            case Format.BC4_SNorm:
                blockSize = 8;
                break;

            case Format.BC2_UNorm:
            case Format.BC2_UNorm_SRgb:
            case Format.BC3_UNorm:
            case Format.BC3_UNorm_SRgb:
            case Format.BC5_UNorm:
            case Format.BC5_SNorm:
            case Format.BC6H_Uf16:
            case Format.BC6H_Sf16:
            case Format.BC7_UNorm:
            case Format.BC7_UNorm_SRgb:
                blockSize = 16;
                break;
        }

        if (blockSize > 0)
        {
            // Block formats store 4x4 texel blocks and round up, so a 6-texel width takes 2 blocks
            // and a 1x1 or 2x2 level still takes a whole block.
            int blocksWide = Math.Max(1, (width + 3) / 4);
            int blocksHigh = Math.Max(1, (height + 3) / 4);

            rowPitch = blocksWide * blockSize;
            slicePitch = rowPitch * blocksHigh;
        }
        else
        {
            int bitsPerPixel = FormatHelper.SizeOfInBits(format);
            if (bitsPerPixel <= 0)
                throw new NotSupportedException("Unsupported DDS format: " + format);

            // Rows are rounded up to whole bytes: 8 bits per pixel at width 3 gives 3 bytes, and
            // 128 bits per pixel at width 3 gives 48 bytes.
            rowPitch = (width * bitsPerPixel + 7) / 8;
            slicePitch = rowPitch * height;
        }
    }
}
