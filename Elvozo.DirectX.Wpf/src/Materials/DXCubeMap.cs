using System;
using System.Windows.Media.Imaging;
using Elvozo.DirectX;
using Elvozo.DirectX.Effects;
using SharpDX.DXGI;
using Direct3D11=SharpDX.Direct3D11;
using DXGI=SharpDX.DXGI;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// DXCubeMap represents a Direct3D resource that can be used by shaders. It can be created from images that can be retreived by an URI or from WPF BitmapSource objects. 
    /// </summary>
    public class DXCubeMap : SharedDXDeviceResource
    {
        /// <summary>
        /// Flip types for each of the six bitmaps; set by the FlipBitmaps method.
        /// </summary>
        private FlipBitmapType[] _flipBitmapTypes;

        /// <summary>
        /// BitmapSources for the six faces of the cube map
        /// </summary>
        private readonly BitmapSource[] _bitmapSources;

        private Direct3D11.ShaderResourceView _shaderResourceView;

        /// <summary>
        /// Used by DXEngine to get the ShaderResourceView for the Cube Map.
        /// </summary>
        public Direct3D11.ShaderResourceView ShaderResourceView
        {
            get
            {
                // The view is created lazily on first access and recreated after FlipBitmaps has
                // disposed it. Access throws until a device has been assigned.
                CreateResourceIfNeeded();
                return _shaderResourceView;
            }
        }

        /// <summary>
        /// This cube map cas to be created with six bitmaps - one for each face.
        /// The rightBitmapSource represents positive X axis, left bitmap a negative X axis,
        /// up bitmap a positive Y axis, down bitmap a negative Y axis, front bitmap a (towards camera) positive Z axis, back bitmap a negative Z axis.
        /// </summary>
        /// <param name="rightBitmapSource">bitmap for positive X axis</param>
        /// <param name="leftBitmapSource">bitmap for negative X axis</param>
        /// <param name="upBitmapSource">bitmap for positive Y axis</param>
        /// <param name="downBitmapSource">bitmap for negative Y axis</param>
        /// <param name="frontBitmapSource">bitmap for (towards camera) positive Z axis</param>
        /// <param name="backBitmapSource">bitmap for negative Z axis</param>
        /// <param name="dxDevice">DXDevice</param>
        public DXCubeMap(BitmapSource rightBitmapSource, BitmapSource leftBitmapSource, BitmapSource upBitmapSource, BitmapSource downBitmapSource, BitmapSource frontBitmapSource, BitmapSource backBitmapSource, DXDevice dxDevice = null)
        {
            // The array order fixes the face index: 0 +X, 1 -X, 2 +Y, 3 -Y, 4 +Z, 5 -Z. The flip
            // types and the texture array slices use the same order.
            _bitmapSources = new BitmapSource[6] { rightBitmapSource, leftBitmapSource, upBitmapSource, downBitmapSource, frontBitmapSource, backBitmapSource };

            if (dxDevice != null)
                InitializeResources(dxDevice);
        }

        /// <summary>
        /// This cube map cas to be created with six bitmaps - one for each face.
        /// The rightBitmapSource represents positive X axis, left bitmap a negative X axis,
        /// up bitmap a positive Y axis, down bitmap a negative Y axis, front bitmap a (towards camera) positive Z axis, back bitmap a negative Z axis.
        /// </summary>
        /// <param name="packUriPrefix">Prefix for the bitmap resources</param>
        /// <param name="rightBitmapResourceName">resource name for right bitmap (for positive X axix)</param>
        /// <param name="leftBitmapResourceName">resource name for left bitmap (for negative X axix)</param>
        /// <param name="upBitmapResourceName">resource name for up bitmap (for positive Y axix)</param>
        /// <param name="downBitmapResourceName">resource name for down bitmap (for negative Y axix)</param>
        /// <param name="frontBitmapResourceName">resource name for front bitmap (for positive Z axix)</param>
        /// <param name="backBitmapResourceName">resource name for back bitmap (for negative Z axix)</param>
        /// <param name="dxDevice">DXDevice</param>
        public DXCubeMap(string packUriPrefix, string rightBitmapResourceName, string leftBitmapResourceName, string upBitmapResourceName, string downBitmapResourceName, string frontBitmapResourceName, string backBitmapResourceName, DXDevice dxDevice = null)
        {
            string[] resourceNames = new string[6] { rightBitmapResourceName, leftBitmapResourceName, upBitmapResourceName, downBitmapResourceName, frontBitmapResourceName, backBitmapResourceName };

            _bitmapSources = new BitmapSource[6];
            
            for (int i = 0; i < 6; i++)
            {
                // Null or empty names leave that face null, and it is skipped later. Each name is
                // appended directly to packUriPrefix, so the prefix must include any trailing
                // separator.
                if (!string.IsNullOrEmpty(resourceNames[i]))
                    _bitmapSources[i] = new BitmapImage(new Uri(packUriPrefix + resourceNames[i]));
            }

            if (dxDevice != null)
                InitializeResources(dxDevice);
        }

        /// <summary>
        /// By setting this property it is possible to flip the bitmap houizontal (along X-axis), vertical (along Y-axis) or both.
        /// </summary>
        /// <param name="flipRightBitmapType">Flip type for right bitmp (along positive X axis)</param>
        /// <param name="flipLeftBitmapType">Flip type for left bitmp (along negative X axis)</param>
        /// <param name="flipUpBitmapType">Flip type for upper bitmp (along positive Y axis)</param>
        /// <param name="flipDownBitmapType">Flip type for down bitmp (along negative Y axis)</param>
        /// <param name="flipFrontBitmapType">Flip type for front (towards camera) bitmp (along positive Z axis)</param>
        /// <param name="flipBackBitmapType">Flip type for back bitmp (awy from camera, along nedgative Z axis)</param>
        public void FlipBitmaps(FlipBitmapType flipRightBitmapType, FlipBitmapType flipLeftBitmapType, FlipBitmapType flipUpBitmapType, FlipBitmapType flipDownBitmapType, FlipBitmapType flipFrontBitmapType, FlipBitmapType flipBackBitmapType)
        {
            // The view is built with the flip settings in effect at that moment. Disposing it here
            // makes the next ShaderResourceView access rebuild the view with the new flips.
            if (_shaderResourceView != null)
                DisposeInternalResources();

            _flipBitmapTypes = new FlipBitmapType[6] {flipRightBitmapType, flipLeftBitmapType, flipUpBitmapType, flipDownBitmapType, flipFrontBitmapType, flipBackBitmapType};
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // The base call must come first because it sets parentDXDevice, which
            // CreateResourceIfNeeded requires.
            base.OnInitializeResources(dxDevice);

            CreateResourceIfNeeded();
        }

        private void CreateResourceIfNeeded()
        {
            if (_shaderResourceView == null)
            {
                // parentDXDevice is set by InitializeResources, which the constructors call only
                // when a device is passed.
                if (parentDXDevice == null)
                    throw new Exception("DXCubeMap was not yet initialized. Call InitializeResources or create DXCubeMap with dxDevice property before getting ShaderResourceView.");

                if (_bitmapSources != null)
                    _shaderResourceView = CreateFromBitmapSources(); // Dispose is called in DisposeInternalResource method
            }
        }


        private Direct3D11.ShaderResourceView CreateFromBitmapSources()
        {
            if (_bitmapSources == null)
                return null;

            RenderTargetBitmap renderTargetBitmap = null;
            int imageSize = 0;
            byte[][] imageContentList = new byte[6][];

            for (int i = 0; i < 6; i++)
            {
                if (_bitmapSources.Length > i && _bitmapSources[i] != null)
                {
                    // This runs for every present face before its content is read. It throws if
                    // the face is not square or differs in size from the first present face, and
                    // that first face sets imageSize.
                    UpdateImageSize(_bitmapSources[i], ref imageSize);
                    // One RenderTargetBitmap is shared across the faces and reused while the sizes
                    // match, so it is passed by ref.
                    imageContentList[i] = GetImageContent(_bitmapSources[i], ref renderTargetBitmap);

                    // Flips apply only after FlipBitmaps has been called. The flip for index i
                    // belongs to the face in the same slot of the right, left, up, down, front,
                    // back order.
                    if (_flipBitmapTypes != null && _flipBitmapTypes.Length > i)
                        imageContentList[i] = ProcessImageContent(imageContentList[i], imageSize, _flipBitmapTypes[i]);
                }
            }

            // The stride is imageSize * 4 because GetImageContent always returns 4 bytes per
            // pixel. If every face is missing, imageSize stays 0 and the texture is requested with
            // zero width and height.
            return CreateFromArrayOfByteArray(parentDXDevice, imageContentList, imageSize, imageSize * 4, Format.B8G8R8A8_UNorm);
        }

        /// <summary>
        /// This method take an array of bytes (imageContents) and creates a ShaderResourceView cube map.
        /// imageSize the width and height size of the individual images.
        /// imageStride is a number of bytes that needs to be added to get to the next line of pixels in the image.
        /// </summary>
        private static Direct3D11.ShaderResourceView CreateFromArrayOfByteArray(DXDevice dxDevice, byte[][] imageContents, int imageSize, int imageStride, Format pixelFormat)
        {
            var texDescr = new Direct3D11.Texture2DDescription()
            {
                Width = imageSize,
                Height = imageSize,
                MipLevels = 0, // generate subtextures for auto-generating mip maps
                ArraySize = 6,
                SampleDescription = new DXGI.SampleDescription(1, 0),
                Format = pixelFormat,
                Usage = Direct3D11.ResourceUsage.Default,
                BindFlags = Direct3D11.BindFlags.ShaderResource | Direct3D11.BindFlags.RenderTarget, // When using mipmaps, renderTarget is needed to auto-generate MipMaps
                CpuAccessFlags = Direct3D11.CpuAccessFlags.None,
                OptionFlags = Direct3D11.ResourceOptionFlags.TextureCube | Direct3D11.ResourceOptionFlags.GenerateMipMaps // When using mipmaps, GenerateMipMaps is also needed
            };

            var texture2D = new Direct3D11.Texture2D(dxDevice.Device, texDescr);


            // The subresource index of a face is face index times mip level count, so the count
            // must match the full chain the texture allocates for MipLevels = 0. For a 256 pixel
            // face this gives 9 levels (256 down to 1), and face 2 starts at subresource 18.
            int mipIndexSize = GetMipIndexSize(imageSize);

            // Copy the image contents to the texture2D
            for (int i = 0; i < 6; i++)
            {
                if (imageContents[i] != null)
                    dxDevice.ImmediateContext.UpdateSubresource(imageContents[i], texture2D, i * mipIndexSize, imageStride, imageContents[i].Length); // i * mipIndexSize - SubresourceIndex that indicates the array index and mip level index of the sub resource.
            }


            var descr = new Direct3D11.ShaderResourceViewDescription()
            {
                Format = texDescr.Format,
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.TextureCube,
                Texture2D = new Direct3D11.ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = -1,
                    MostDetailedMip = 0
                }
            };

            var shaderResourceView = new Direct3D11.ShaderResourceView(dxDevice.Device, texture2D, descr);
            // The view holds its own reference to the texture, so releasing this local reference
            // does not free the texture while the view is alive.
            texture2D.Dispose();

            // Now we set the rest of the Mip Maps
            dxDevice.ImmediateContext.GenerateMips(shaderResourceView);

            return shaderResourceView;
        }

        /// <summary>
        /// Counts every level of a full mip chain, halving until the size reaches 1. For example
        /// 512 gives 10 and 1 gives 1. A size of 0 also returns 1.
        /// </summary>
        private static int GetMipIndexSize(int mostDetailMipMapSize)
        {
            int mipLevelCount = 1;
            while (mostDetailMipMapSize > 1)
            {
                mipLevelCount++;

                if (mostDetailMipMapSize > 1)
                    mostDetailMipMapSize = mostDetailMipMapSize >> 1; // divide by 2
            }

            return mipLevelCount;
        }

        /// <summary>
        /// This method test the size of the image and sets imageSize parameter to the first non-zero size.
        /// Is the image sizes differ, an exception is thrown.
        /// </summary>
        private static void UpdateImageSize(BitmapSource bitmapSource, ref int imageSize)
        {
            if (imageSize == 0)
            {
                if (bitmapSource.PixelWidth != bitmapSource.PixelHeight)
                    throw new Exception("BitmapSources in  CubeMapBuilder.CreateFromBitmapSources must have PixelWidth the same as PixelHeight");

                imageSize = bitmapSource.PixelWidth;
            }
            else
            {
                if (imageSize != bitmapSource.PixelWidth || imageSize != bitmapSource.PixelHeight)
                    throw new Exception("All BitmapSources in CubeMapBuilder.CreateFromBitmapSources must have the same PixelWidth and PixelHeight");
            }
        }

        private static byte[] ProcessImageContent(byte[] imageContent, int imageSize, FlipBitmapType flipBitmapType)
        {
            if (flipBitmapType == FlipBitmapType.FlipX)
                return WpfUtils.FlipImageHorizontaly(imageContent, imageSize, imageSize);
            if (flipBitmapType == FlipBitmapType.FlipY)
                return WpfUtils.FlipImageVerticaly(imageContent, imageSize, imageSize);
            if (flipBitmapType == FlipBitmapType.FlipXY)
                return WpfUtils.FlipImageHorizontalAndVerticaly(imageContent, imageSize, imageSize);

            return imageContent;
        }

        /// <summary>
        /// This method gets the byte array that represents the image content of the bitmapSource.
        /// </summary>
        private static byte[] GetImageContent(BitmapSource bitmapSource, ref RenderTargetBitmap renderTargetBitmap)
        {
            int width, height;

            // PixelWidth can throw InvalidOperationException, for example while a BitmapImage is
            // not yet usable. That case is treated as an empty image and the face is skipped.
            try
            {
                width = bitmapSource.PixelWidth;
                height = bitmapSource.PixelHeight;
            }
            catch (InvalidOperationException)
            {
                width = 0;
                height = 0;
            }

            if (width <= 0 || height <= 0)
                return null;


            byte[] imageBytes;

            try
            {
                var sourceFormat = bitmapSource.Format;
                int stride = width * ((sourceFormat.BitsPerPixel + 7) / 8);
                int targetStride = width * 4; // BGRA format has 4 bytes per pixel

                imageBytes = new byte[height * targetStride];

                // Only Bgr32 and Pbgra32 are copied directly, since both are 4 bytes per pixel in
                // BGRA order. Any other format is first rendered into a Pbgra32 bitmap, so the
                // copy always matches targetStride.
                if (sourceFormat != System.Windows.Media.PixelFormats.Bgr32 && sourceFormat != System.Windows.Media.PixelFormats.Pbgra32)
                {
                    // When working with not supported image format, first render it into a Pbgra32 RenderTargetBitmap

                    if (renderTargetBitmap == null || renderTargetBitmap.PixelWidth != width || renderTargetBitmap.PixelHeight != height)
                        renderTargetBitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

                    // The Image element is measured and arranged at the bitmap's pixel size so
                    // that Render draws it to fill the whole 96 DPI target.
                    var image = new System.Windows.Controls.Image();
                    image.Source = bitmapSource;
                    image.Measure(new System.Windows.Size(width, height));
                    image.Arrange(new System.Windows.Rect(0, 0, width, height));
                    renderTargetBitmap.Render(image);

                    bitmapSource = renderTargetBitmap;

                    // The rendered Pbgra32 bitmap has 4 bytes per pixel, so the stride computed
                    // from the source format no longer applies.
                    stride = 4 * width;
                }

                bitmapSource.CopyPixels(imageBytes, stride, 0);
            }
            catch (InvalidOperationException)
            {
                imageBytes = null;
            }

            return imageBytes;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the view is owned here. The source bitmaps are not disposed.
            if (disposing)
                DisposeInternalResources();

            base.Dispose(disposing);
        }

        private void DisposeInternalResources()
        {
            DisposeHelper.DisposeAndNullify(ref _shaderResourceView);
        }

        /// <summary>
        /// Flip types used with the FlipBitmaps method
        /// </summary>
        public enum FlipBitmapType
        {
            None, FlipX, FlipY, FlipXY
        }
    }
}
