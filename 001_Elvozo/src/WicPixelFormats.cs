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
        if (pixelFormatGuid == Format28GuidA || pixelFormatGuid == Format28GuidB)
            return Format.R8G8B8A8_UNorm;

        if (pixelFormatGuid == Format87GuidA || pixelFormatGuid == Format87GuidB)
            return Format.B8G8R8A8_UNorm;

        if (pixelFormatGuid == Format88Guid)
            return Format.B8G8R8X8_UNorm;

        if (pixelFormatGuid == Format61Guid)
            return Format.R8_UNorm;

        if (pixelFormatGuid == Format65Guid)
            return Format.A8_UNorm;

        return Format.Unknown;
    }

    public static readonly Guid UnusedFormatGuid = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc904");
    public static readonly Guid Format61Guid = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc908");
    public static readonly Guid Format65Guid = new Guid("e6cd0116-eeba-4161-aa85-27dd9fb3a895");
    public static readonly Guid GuidD = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90c");
    public static readonly Guid Format88Guid = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90e");
    public static readonly Guid GuidF = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90e");
    public static readonly Guid Format28GuidA = new Guid("f5c7ad2d-6a8d-43dd-a7a8-a29935261ae9");
    public static readonly Guid Format28GuidB = new Guid("3cc4a650-a527-4d37-a916-3142c7ebedba");
    public static readonly Guid Format87GuidA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format87GuidB = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");
}
