/*
 * Converts a WIC pixel format GUID into the matching DXGI format by testing it against the static
 * GUID fields below, one check per supported layout.
 */
using System;
using SharpDX.DXGI;

internal sealed class WicPixelFormats
{
    /// <summary>
    /// Maps a WIC pixel format GUID to a DXGI format. Two GUIDs can map to the same format, and any
    /// GUID not listed yields Format.Unknown, which the caller must handle.
    /// </summary>
    public static Format GetFormatFromGuid(Guid pixelFormatGuid)
    {
        // Straight and premultiplied RGBA both give the same DXGI format, so the result does not
        // say whether alpha is premultiplied.
        if (pixelFormatGuid == Format32bppRGBA || pixelFormatGuid == Format32bppPRGBA)
            return Format.R8G8B8A8_UNorm;

        if (pixelFormatGuid == Format32bppBGRA || pixelFormatGuid == Format32bppPBGRA)
            return Format.B8G8R8A8_UNorm;

        // 32-bit BGR has no alpha, so it maps to the X variant, whose fourth byte is padding.
        if (pixelFormatGuid == Format32bppBGR)
            return Format.B8G8R8X8_UNorm;

        // Gray data becomes a single red channel, so a shader reads the gray value from red.
        if (pixelFormatGuid == Format8bppGray)
            return Format.R8_UNorm;

        if (pixelFormatGuid == Format8bppAlpha)
            return Format.A8_UNorm;

        return Format.Unknown;
    }

    /// <summary>
    /// These are static readonly rather than const because C# cannot declare a Guid constant.
    /// </summary>
    public static readonly Guid Format8bppIndexed = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc904");
    public static readonly Guid Format8bppGray = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc908");
    public static readonly Guid Format8bppAlpha = new Guid("e6cd0116-eeba-4161-aa85-27dd9fb3a895");
    public static readonly Guid Format24bppBGR = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90c");
    public static readonly Guid Format32bppBGR = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90e");
    public static readonly Guid Format32bppBGRCopy = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90e");
    public static readonly Guid Format32bppRGBA = new Guid("f5c7ad2d-6a8d-43dd-a7a8-a29935261ae9");
    public static readonly Guid Format32bppPRGBA = new Guid("3cc4a650-a527-4d37-a916-3142c7ebedba");
    public static readonly Guid Format32bppBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");
}
