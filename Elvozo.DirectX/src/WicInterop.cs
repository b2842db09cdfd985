using System;
using System.Runtime.InteropServices;

// COM interop declarations of the Windows Imaging Component (WIC) interfaces that WicTextureLoader uses.
// Only the vtable slots up to the last called method are declared; the slots before it keep their order.

/// <summary>
/// Metadata decoding option of IWICImagingFactory.CreateDecoderFromFilename (WICDecodeOptions).
/// </summary>
internal enum WicDecodeOptions
{
    CacheOnDemand = 0,
    CacheOnLoad = 1
}

/// <summary>
/// WICBitmapPaletteType value that is passed to IWICFormatConverter.Initialize (None = custom palette / no palette translation).
/// </summary>
internal enum WicPalette
{
    None = 0
}

/// <summary>
/// WICBitmapDitherType value that is passed to IWICFormatConverter.Initialize.
/// </summary>
internal enum WicDitherOptions
{
    None = 0
}

internal static class WicAccess
{
    /// <summary>GENERIC_READ desired access for CreateDecoderFromFilename.</summary>
    public const uint GenericRead = 0x80000000;
}

/// <summary>
/// CLSID_WICImagingFactory
/// </summary>
[ComImport]
[Guid("cacaf262-9370-4615-a13b-9f5539da4c0a")]
internal class WicImagingFactory
{
}

[ComImport]
[Guid("00000040-a8f2-4877-ba0a-fd2b6645fb94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWicPalette
{
}

[ComImport]
[Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWicBitmapSource
{
    void GetSize(out int width, out int height);

    Guid GetPixelFormat();

    void GetResolution(out double dpiX, out double dpiY);

    void CopyPalette(IWicPalette palette);

    void CopyPixels(IntPtr rect, int stride, int bufferSize, IntPtr buffer);
}

/// <summary>
/// IWICBitmapFrameDecode
/// </summary>
[ComImport]
[Guid("3b16811b-6a43-4ec9-a813-3d930c13b940")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWicBitmapFrame : IWicBitmapSource
{
    new void GetSize(out int width, out int height);

    new Guid GetPixelFormat();

    new void GetResolution(out double dpiX, out double dpiY);

    new void CopyPalette(IWicPalette palette);

    new void CopyPixels(IntPtr rect, int stride, int bufferSize, IntPtr buffer);
}

[ComImport]
[Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWicFormatConverter : IWicBitmapSource
{
    new void GetSize(out int width, out int height);

    new Guid GetPixelFormat();

    new void GetResolution(out double dpiX, out double dpiY);

    new void CopyPalette(IWicPalette palette);

    new void CopyPixels(IntPtr rect, int stride, int bufferSize, IntPtr buffer);

    // Native order: source, destination format, dither type, palette, alpha threshold, palette type.
    void Initialize(IWicBitmapSource source, in Guid destinationFormat, WicDitherOptions dither, IWicPalette palette, double alphaThresholdPercent, WicPalette paletteTranslate);
}

[ComImport]
[Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWicBitmapDecoder
{
    int QueryCapability(IntPtr stream);

    void Initialize(IntPtr stream, int cacheOptions);

    Guid GetContainerFormat();

    IntPtr GetDecoderInfo();

    void CopyPalette(IWicPalette palette);

    IntPtr GetMetadataQueryReader();

    IntPtr GetPreview();

    void GetColorContexts(int count, IntPtr colorContexts, out int actualCount);

    IntPtr GetThumbnail();

    int GetFrameCount();

    IWicBitmapFrame GetFrame(int index);
}

[ComImport]
[Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWicImagingFactory
{
    IWicBitmapDecoder CreateDecoderFromFilename([MarshalAs(UnmanagedType.LPWStr)] string filename, IntPtr vendor, uint desiredAccess, WicDecodeOptions metadataOptions);

    IntPtr CreateDecoderFromStream(IntPtr stream, IntPtr vendor, WicDecodeOptions metadataOptions);

    IntPtr CreateDecoderFromFileHandle(IntPtr fileHandle, IntPtr vendor, WicDecodeOptions metadataOptions);

    IntPtr CreateComponentInfo(ref Guid componentClassId);

    IntPtr CreateDecoder(ref Guid containerFormat, IntPtr vendor);

    IntPtr CreateEncoder(ref Guid containerFormat, IntPtr vendor);

    IWicPalette CreatePalette();

    IWicFormatConverter CreateFormatConverter();
}
