using System;
using System.IO;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.Direct3D11.Resource;

namespace Elvozo.DirectX
{
    /// <summary>
    /// TextureLoader can load textures from disk.
    /// <para>
    /// It also provides methods for loading standard material with texture
    /// (<see cref="CreateStandardTextureMaterial(DXDevice,string)" />).
    /// </para>
    /// </summary>
    public static class TextureLoader
    {
        /// <summary>
        /// Gets a value indicating whether TextureLoader can load texture from the file based on its extension.
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="supportDDSTextures">if set to <c>true</c> [support DDS textures].</param>
        /// <returns>
        ///   <c>true</c> if file can be loaded; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSupportedFile(string fileName, bool supportDDSTextures = true)
        {
            // Path.GetExtension returns null only for a null path; a name without an extension
            // yields an empty string and falls through to the extension test, which then returns
            // false.
            var fileExtension = Path.GetExtension(fileName);

            if (fileExtension == null)
                return false;

            return IsSupportedFileExtension(fileExtension, supportDDSTextures);
        }

        /// <summary>
        /// IsSupportedFileExtension
        /// </summary>
        /// <param name="fileExtension">fileExtension</param>
        /// <param name="supportDDSTextures">if set to <c>true</c> [support DDS textures].</param>
        /// <returns>
        ///   <c>true</c> if file can be loaded; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSupportedFileExtension(string fileExtension, bool supportDDSTextures = true)
        {
            if (fileExtension == null)
                return false;

            // DDS is tested first and case-insensitively, so ".DDS" is accepted even though
            // SupportedWicFileFormatExtensions has no DDS entry; with supportDDSTextures false, a
            // DDS file is rejected unless that array is changed to list it.
            if (supportDDSTextures && fileExtension.Equals(".dds", StringComparison.OrdinalIgnoreCase))
                return true;

            // SupportedWicFileFormatExtensions is a public mutable field, so this loop reads
            // whatever the array holds at call time; entries must include the leading dot to match
            // Path.GetExtension output.
            for (var i = 0; i < SupportedWicFileFormatExtensions.Length; i++)
            {
                if (fileExtension.Equals(SupportedWicFileFormatExtensions[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Gets or sets list of file extensions that TextureLoader can load using WICTextureLoader code.
        /// </summary>
        public static string[] SupportedWicFileFormatExtensions = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tiff", ".gif" };

        /// <summary>
        /// Creates the standard material with texture from specified bitmap file (or DDS file).
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        /// <param name="fileName">Texture file name</param>
        /// <returns>
        /// Returns <see cref="StandardMaterial" /> instance that can be assigned to
        /// <see cref="Elvozo.DirectX.Models.Model3D.Material" /> property.
        /// </returns>
        public static StandardMaterial CreateStandardTextureMaterial(DXDevice dxDevice, string fileName)
        {
            return CreateStandardTextureMaterial(dxDevice, fileName, loadDdsIfPresent: true, convertTo32bppPRGBA: true, generateMipMaps: true);
        }

        /// <summary>
        /// Creates the standard material with texture from specified bitmap file (or DDS file).
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        /// <param name="fileName">Texture file name</param>
        /// <param name="loadDdsIfPresent">if set to <c>true</c> and <paramref name="fileName" /> uses
        /// one of standard image file extensions (.jpeg, .png, .bmp, or .tiff),
        /// then TextureLoader will check and try to load DDS texture file
        /// with filename that has the same name but .dds extensions. In this check TextureLoader does not check
        /// the content of the checked DDS file in respect to the classic file. This is why
        /// the existing DDS file must have the same content as the classic texture file (if this is not the case,
        /// then set
        /// loadDdsIfPresent
        /// to false).
        /// </param>
        /// <param name="convertTo32bppPRGBA">if set to <c>true</c>, then texture content is converted to 32bpp PRGBA format</param>
        /// <param name="generateMipMaps">if set to <c>true</c>, then mip-map levels are automatically generate for the texture</param>
        /// <returns>
        /// Returns <see cref="StandardMaterial" /> instance that can be assigned to
        /// <see cref="Elvozo.DirectX.Models.Model3D.Material" /> property.
        /// </returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static StandardMaterial CreateStandardTextureMaterial(DXDevice dxDevice, string fileName, bool loadDdsIfPresent, bool convertTo32bppPRGBA, bool generateMipMaps)
        {
            if (dxDevice == null)
                throw new ArgumentNullException("dxDevice");

            if (fileName == null)
                throw new ArgumentNullException("fileName");


            TextureInfo textureInfo;
            // Passing no checkTransparency argument selects the public overload that always checks
            // transparency, so HasTransparency below reflects the pixel scan.
            var newTexture = LoadShaderResourceView(dxDevice.Device, fileName, loadDdsIfPresent, convertTo32bppPRGBA, generateMipMaps, out textureInfo);

            // A null view yields a null material rather than an exception; callers must handle
            // null.
            if (newTexture == null)
                return null;

            // The blend state is chosen from both flags because premultiplied and straight alpha
            // need different blend factors.
            var blendState = dxDevice.CommonStates.GetRecommendedBlendState(textureInfo.HasTransparency, textureInfo.HasPremultipliedAlpha);
            var standardMaterial = new StandardMaterial();
            standardMaterial.DiffuseTextures = new[] { newTexture };
            standardMaterial.TextureBlendState = blendState;
            standardMaterial.HasTransparency = textureInfo.HasTransparency;
            // White diffuse color leaves the texture colors unmodified when they are multiplied by
            // the diffuse color.
            standardMaterial.DiffuseColor = Color3.White;

            return standardMaterial;
        }



        /// <summary>
        /// Creates a shader resource view from a bitmap or DDS file.
        /// </summary>
        /// <param name="device">Device</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="textureInfo">texture info with properties of disk image (width, heigh, dpi, format, etc.)</param>
        /// <returns>Shader resource view for the image</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static ShaderResourceView LoadShaderResourceView(Device device, string fileName,
            out TextureInfo textureInfo)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (fileName == null)
                throw new ArgumentNullException("fileName");

            return LoadShaderResourceView(device, fileName, loadDdsIfPresent:true, convertTo32bppPRGBA:true, generateMipMaps:true, checkTransparency:true, textureInfo:out textureInfo);
        }

        /// <summary>
        /// Creates a shader resource view from a bitmap or DDS file.
        /// </summary>
        /// <param name="device">Device</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="loadDdsIfPresent">if set to <c>true</c> and <paramref name="fileName"/> uses
        /// one of standard image file extensions (.jpeg, .png, .bmp, or .tiff),
        /// then TextureLoader will check and try to load DDS texture file
        /// with filename that has the same name but .dds extensions. In this check TextureLoader does not check
        /// the content of the checked DDS file in respect to the classic file. This is why
        /// the existing DDS file must have the same content as the classic texture file (if this is not the case,
        /// then set <paramref name="loadDdsIfPresent"/> to false).
        /// </param>
        /// <param name="convertTo32bppPRGBA"> if set to <c>true</c>, then texture content is converted to 32bpp PRGBA format</param>
        /// <param name="generateMipMaps">if set to <c>true</c>, then mip-map levels are automatically generate for the texture</param>
        /// <param name="textureInfo">texture info with properties of disk image (width, heigh, dpi, format, etc.)</param>
        /// <returns>Shader resource view for the image</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static ShaderResourceView LoadShaderResourceView(Device device, string fileName, bool loadDdsIfPresent, bool convertTo32bppPRGBA, bool generateMipMaps, out TextureInfo textureInfo)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (fileName == null)
                throw new ArgumentNullException("fileName");

            return LoadShaderResourceView(device, fileName, loadDdsIfPresent, convertTo32bppPRGBA, generateMipMaps, checkTransparency: true, textureInfo: out textureInfo);
        }


        /// <summary>
        /// Creates a shader resource view from a bitmap or DDS file.
        /// </summary>
        /// <param name="device">Direct3D device</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="loadDdsIfPresent">True if an attempt should be made to load a dds file that has the same name as the file.</param>
        /// <param name="convertTo32bppPRGBA">Should the texture be converted to 32bppPRGBA (this is a premultiplied format that has better support for alpha); False otherwise.</param>
        /// <param name="generateMipMaps">if set to <c>true</c>, then mip-map levels are automatically generate for the texture</param>
        /// <returns>
        /// Shader resource view of the image.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">device</exception>
        public static ShaderResourceView LoadShaderResourceView(Device device, string fileName,
            bool loadDdsIfPresent = false, bool convertTo32bppPRGBA = true, bool generateMipMaps = true)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (fileName == null)
                throw new ArgumentNullException("fileName");

            TextureInfo textureInfo;
            // checkTransparency is false here because no TextureInfo is returned to the caller,
            // which skips the per-pixel scan.
            return LoadShaderResourceView(device, fileName, loadDdsIfPresent, convertTo32bppPRGBA, generateMipMaps, checkTransparency: false, textureInfo: out textureInfo);
        }


        /// <summary>
        /// All public overloads funnel here; checkTransparency only affects WIC-loaded bitmaps,
        /// since DDS transparency comes from the file's alpha mode.
        /// </summary>
        static ShaderResourceView LoadShaderResourceView(Device device,
            string fileName,
            bool loadDdsIfPresent,
            bool convertTo32bppPRGBA,
            bool generateMipMaps,
            bool checkTransparency, 
            out TextureInfo textureInfo)
        {
            var fileExtension = Path.GetExtension(fileName);
            var is_DDSTextureFile = fileExtension != null && fileExtension.Equals(".dds", StringComparison.OrdinalIgnoreCase);

            // Debug names are only assigned on a debug device, so release builds skip the string
            // work.
            var debugModeFlag = (device.CreationFlags & DeviceCreationFlags.Debug) != 0;

            // The DDS sibling replaces the requested file without any content comparison; the
            // extension swap keeps the directory, so "a/b.png" is probed as "a/b.dds".
            if (loadDdsIfPresent && !is_DDSTextureFile)
            {
                var ddsFileName = Path.ChangeExtension(fileName, ".dds");
                if (File.Exists(ddsFileName))
                {
                    fileName = ddsFileName;
                    is_DDSTextureFile = true;
                }
            }

            ShaderResourceView shaderResourceView;
            if (is_DDSTextureFile)
            {
                // Load DDS file
                Resource tempResource;
                DdsDotNet40.DdsAlphaMode alphaMode;
                Format format;
                SharpDX.Size2 ddsTextureSize;

                // The texture resource is returned alongside the view; the view keeps its own
                // reference, so the resource can be disposed right after.
                DdsDotNet40.CreateDDSTextureFromFile(device, device.ImmediateContext, fileName, out tempResource, out shaderResourceView, 0, out alphaMode, out format, out ddsTextureSize);

                if (debugModeFlag)
                {
                    tempResource.DebugName = fileName;
                    shaderResourceView.DebugName = fileName;
                }

                // Disposing the resource here releases only this handle; the shader resource view
                // still references the underlying texture.
                tempResource.Dispose();

                textureInfo = new TextureInfo
                {
                    Width = ddsTextureSize.Width,
                    Height = ddsTextureSize.Height,
                    Format = format,
                    HasTransparency = alphaMode <= DdsDotNet40.DdsAlphaMode.Premultiplied,
                    HasPremultipliedAlpha = alphaMode == DdsDotNet40.DdsAlphaMode.Premultiplied
                };
            }
            else
            {
                // WIC loading fills textureInfo itself, including width, height, DPI and the final
                // format after any conversion.
                shaderResourceView = WicTextureLoader.LoadBitmapTexture(device, fileName, convertTo32bppPRGBA, generateMipMaps, checkTransparency, out textureInfo);

                if (debugModeFlag)
                    shaderResourceView.DebugName = fileName;
            }

            return shaderResourceView;
        }

        /// <summary>
        /// Creates a shader resource view from a texture byte array.
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        /// <param name="textureBytes">Texture byte array.</param>
        /// <param name="textureWidth">Width of the texture.</param>
        /// <param name="textureHeight">Height of the texture.</param>
        /// <param name="sourceStride">Stride of the source array.</param>
        /// <param name="dxgiFormat">DXGI texture format.</param>
        /// <param name="generateMipMaps">Should the mip maps be created when loading the texture.</param>
        /// <returns>
        /// Shader resource view of the texture.
        /// </returns>
        public static ShaderResourceView CreateShaderResourceView(DXDevice dxDevice, byte[] textureBytes, int textureWidth, int textureHeight, int sourceStride, Format dxgiFormat, bool generateMipMaps = true)
        {
            bool hasTransparency;
            return CreateShaderResourceView(dxDevice.Device, textureBytes, textureWidth, textureHeight, sourceStride, dxgiFormat, generateMipMaps, checkTransparency: false, hasTransparency: out hasTransparency);
        }

        /// <summary>
        /// Creates a shader resource view from a texture byte array.
        /// </summary>
        /// <param name="device">Device.</param>
        /// <param name="textureBytes">Texture byte array.</param>
        /// <param name="textureWidth">Width of the texture.</param>
        /// <param name="textureHeight">Height of the texture.</param>
        /// <param name="sourceStride">Stride of the source array.</param>
        /// <param name="dxgiFormat">DXGI texture format.</param>
        /// <param name="generateMipMaps">Should the mip maps be created when loading the texture.</param>
        /// <returns>Shader resource view of the texture.</returns>
        public static ShaderResourceView CreateShaderResourceView(Device device, byte[] textureBytes, int textureWidth, int textureHeight, int sourceStride, Format dxgiFormat, bool generateMipMaps = true)
        {
            bool hasTransparency;
            return CreateShaderResourceView(device, textureBytes, textureWidth, textureHeight, sourceStride, dxgiFormat, generateMipMaps, checkTransparency: false, hasTransparency: out hasTransparency);
        }

        /// <summary>
        /// CreateShaderResourceView
        /// </summary>
        /// <param name="device">device</param>
        /// <param name="textureBytes">Texture byte array.</param>
        /// <param name="textureWidth">Width of the texture.</param>
        /// <param name="textureHeight">Height of the texture.</param>
        /// <param name="sourceStride">Stride of the source array.</param>
        /// <param name="dxgiFormat">DXGI texture format.</param>
        /// <param name="generateMipMaps">Should the mip maps be created when loading the texture.</param>
        /// <param name="hasTransparency">out hasTransparency</param>
        /// <returns>Shader resource view of the texture.</returns>
        public static ShaderResourceView CreateShaderResourceView(Device device, byte[] textureBytes, int textureWidth, int textureHeight, int sourceStride, Format dxgiFormat, bool generateMipMaps, out bool hasTransparency)
        {
            return CreateShaderResourceView(device, textureBytes, textureWidth, textureHeight, sourceStride, dxgiFormat, generateMipMaps, checkTransparency: true, hasTransparency: out hasTransparency);
        }

        static ShaderResourceView CreateShaderResourceView(Device device, byte[] textureBytes, int textureWidth, int textureHeight, int sourceStride, Format dxgiFormat, bool generateMipMaps, bool checkTransparency, out bool hasTransparency)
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

            // The scan runs only for 4-byte formats with alpha in the fourth byte; every other
            // format, and every call with checkTransparency false, is reported as transparent,
            // which errs toward the transparent blend path.
            if (checkTransparency && (dxgiFormat == Format.B8G8R8A8_UNorm || dxgiFormat == Format.R8G8B8A8_UNorm))
                hasTransparency = HasTransparentPixels(textureBytes, textureWidth, textureHeight, sourceStride);
            else
                hasTransparency = true;

            Texture2D texture;

            if (generateMipMaps)
            {
                // MipLevels 0 asks Direct3D to allocate the full mip chain, for example 9 levels
                // for a 256x256 texture.
                texture2dDescription.MipLevels = 0;
                texture2dDescription.Usage = ResourceUsage.Default; // GenerateMIps works only with default usage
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

                // The array is pinned so its address stays fixed while Direct3D copies the initial
                // data; the handle is freed even if texture creation throws.
                GCHandle handle = GCHandle.Alloc(textureBytes, GCHandleType.Pinned);

                try
                {
                    // sourceStride must be at least width times the pixel size, and textureBytes
                    // must hold height rows of that stride.
                    var databox = new DataBox(handle.AddrOfPinnedObject(), sourceStride, textureBytes.Length);
                    texture = new Texture2D(device, texture2dDescription, new DataBox[] { databox });
                }
                finally
                {
                    handle.Free();
                }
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

            var newTexture = new ShaderResourceView(device, texture, shaderResourceViewDescription);

            if (generateMipMaps)
            {
                // Level 0 is filled first and GenerateMips then derives the smaller levels from
                // it, so the order of these two calls matters.
                device.ImmediateContext.UpdateSubresource(textureBytes, texture, 0, sourceStride, textureBytes.Length);
                device.ImmediateContext.GenerateMips(newTexture);
            }

            // Only this local reference is released; the returned view keeps the texture alive.
            texture.Dispose();

            return newTexture;
        }


        /// <summary>
        /// Creates a ShaderResourceView for a simple one pixel texture with a specified color
        /// </summary>
        /// <param name="device">Device</param>
        /// <param name="color">color of the texture</param>
        /// <param name="dxgiFormat">texture format; default is B8G8R8A8_UNorm (the pixel bytes are written in blue, green, red, alpha order)</param>
        /// <returns>new ShaderResourceView</returns>
        public static ShaderResourceView CreateOnePixelTexture(Device device, Color4 color, Format dxgiFormat = Format.B8G8R8A8_UNorm)
        {
            // Bytes are always written in B,G,R,A order, so passing an RGBA format swaps red and
            // blue. Channels are truncated, not rounded, so 0.5 becomes 127. Values outside 0..1
            // wrap when cast.
            var pixelData = new byte[4];
            pixelData[0] = (byte)(color.Blue * 255);
            pixelData[1] = (byte)(color.Green * 255);
            pixelData[2] = (byte)(color.Red * 255);
            pixelData[3] = (byte)(color.Alpha * 255);

            return CreateShaderResourceView(device, pixelData, 1, 1, 4, dxgiFormat, generateMipMaps: false);
        }


        /// <summary>
        /// HasTransparentPixels tests all pixels of the texture to see if any of the have transparency value different thatn 255.
        /// <para>
        /// This method is not meant for direct use. It is used in the CreateShaderResourceView method for identifying if the texture
        /// needs the transparency settings (and consequently slow processing of transparent 3D object)
        /// </para>
        /// </summary>
        /// <param name="textureBytes">8-bit per channel array of pixels (32 bits or 4 bytes per pixel)</param>
        /// <param name="width">texture width</param>
        /// <param name="height">texture height</param>
        /// <param name="stride">stride which is the number of bytes per row of the texture. Usually this is <paramref name="width"/> * 4 + extraStrideBytes</param>
        /// <param name="alphaOffset">number of bytes within each pixel group where the alpha value is stored. This value can be between 0 and <paramref name="pixelSize"/> - 1. Default value is 3.</param>
        /// <param name="pixelSize">number of bytes that defines one pixel. Default value is 4.</param>
        /// <returns>true if any pixel has transparency value lower than 255</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">alphaOffset. alphaOffset can be between 0 and pixelSize - 1</exception>
        public static bool HasTransparentPixels(byte[] textureBytes, int width, int height, int stride, int alphaOffset = 3, int pixelSize = 4)
        {
            // The range check only covers alphaOffset; width, height and stride are not validated,
            // and a height of 0 makes the first index negative.
            if (alphaOffset < 0 || alphaOffset > (pixelSize - 1))
                throw new ArgumentOutOfRangeException("alphaOffset", "alphaOffset can be between 0 and pixelSize - 1");

            // extraStrideBytes is the row padding; for example width 3, pixelSize 4 and stride 16
            // gives 4 padding bytes skipped after each row.
            var extraStrideBytes = stride - (width * pixelSize);
            // The last row is checked first, so a bottom row with any transparent pixel returns
            // without scanning the rest.
            var bytesIndex = (height - 1) * stride + alphaOffset;

            // Check last line
            for (int x = 0; x < width; x++)
            {
                if (textureBytes[bytesIndex] < 255)
                    return true;

                bytesIndex += pixelSize;
            }

            // The second pass restarts at row 0 and covers rows 0 through height-2. The loop
            // starts y at 1 only to run height-1 times, because the last row was already checked.
            bytesIndex = alphaOffset;

            for (int y = 1; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (textureBytes[bytesIndex] < 255)
                        return true;

                    bytesIndex += pixelSize;
                }

                bytesIndex += extraStrideBytes;
            }

            return false;
        }


        /// <summary>
        /// HasTransparentPixelsInMemory tests all pixels of the texture to see if any of the have transparency value different thatn 255.
        /// <para>
        /// It is used for identifying if the texture
        /// needs the transparency settings (and consequently slow processing of transparent 3D object)
        /// </para>
        /// </summary>
        /// <param name="pointerToFirstPixel">IntPtr pointer for the first (top left) pixel</param>
        /// <param name="width">texture width</param>
        /// <param name="height">texture height</param>
        /// <param name="stride">stride which is the number of bytes per row of the texture. Usually this is <paramref name="width"/> * 4 + extraStrideBytes</param>
        /// <param name="alphaOffset">number of bytes within each pixel group where the alpha value is stored, default value is 3</param>
        /// <param name="pixelSize">number of bytes that defines one pixel</param>
        /// <returns>True if any pixel has transparency value lower than 255</returns>
        internal static unsafe bool HasTransparentPixelsInMemory(IntPtr pointerToFirstPixel, int width, int height, int stride, int alphaOffset = 3, int pixelSize = 4)
        {
            // This has the same layout rules as HasTransparentPixels, but with no bounds check;
            // the caller must guarantee height rows of stride bytes at the pointer.
            var extraStrideBytes = stride - (width * pixelSize);

            var bitmapOffsetPtr = (byte*)pointerToFirstPixel;

            // Move bitmapOffsetPtr to alpha of first pixel in last line
            bitmapOffsetPtr += (height - 1) * stride + alphaOffset;

            // Check last line
            for (int x = 0; x < width; x++)
            {
                if (*bitmapOffsetPtr < 255)
                    return true;

                bitmapOffsetPtr += pixelSize;
            }


            // Restart at the first row's alpha byte; height-1 rows are scanned since the last row
            // was done above.
            bitmapOffsetPtr = (byte*)pointerToFirstPixel;
            bitmapOffsetPtr += alphaOffset;

            for (int y = 1; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (*bitmapOffsetPtr < 255)
                        return true;

                    bitmapOffsetPtr += pixelSize;
                }

                bitmapOffsetPtr += extraStrideBytes;
            }


            return false;
        }
    }
}
