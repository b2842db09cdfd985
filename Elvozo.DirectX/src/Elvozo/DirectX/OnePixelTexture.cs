/*
 * Keeps a 1×1 GPU texture whose single pixel color can be changed after creation. The color is
 * held as four bytes in _bytes; the PixelColor setter rewrites them and, once the Texture2D
 * exists, uploads them with UpdateSubresource. The texture and its view are created lazily, either
 * by the ShaderResourceView getter or by InitializeResources, and creating them requires the
 * parent device to be set first. The static CreateOnePixelTexture builds a separate fixed-color
 * view and uses none of this state.
 */
using System;
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// OnePixelTexture creates a texture that is represented by one pixel. The advantage of such usage is that the color can be changed on the fly - the update of the texture is done on the GPU.
    /// This texture is often used to desable texture usage in shaders - that means you do not have to the two techniques in the shaders - one without texture and one with texture; and use the pixel shader with texture option. Yo can simply replace the texture with simple white-one-pixel texture.
    /// </summary>
    public class OnePixelTexture : SharedDXDeviceResource
    {
        /// <summary>
        /// Pixel format of the texture, limited to at most 4 bytes per pixel by the constructor.
        /// </summary>
        private SharpDX.DXGI.Format _dxgiFormat;
        /// <summary>
        /// Always four bytes in B, G, R, A order, whatever _dxgiFormat is. The array is kept
        /// between uploads, so a color set before the texture exists is uploaded when the texture
        /// is created.
        /// </summary>
        private byte[] _bytes;
        private ShaderResourceView _shaderResourceView;
        private Texture2D _texture2D;
        private Color4 _pixelColor;

        public Color4 PixelColor
        {
            get { return _pixelColor; }
            set
            {
                _pixelColor = value;
                UpdateBytes();

                // Does nothing until the texture exists; after that the new bytes are copied to
                // the GPU at once.
                UpdateResourceData();
            }
        }

        public ShaderResourceView ShaderResourceView
        {
            get
            {
                // Creates the texture and view on first access, and throws if no device has been
                // assigned yet.
                CheckShaderResourceView();

                return _shaderResourceView;
            }
        }

        public OnePixelTexture(Color4 pixelColor, DXDevice dxDevice = null, string name = null)
            : this(pixelColor, SharpDX.DXGI.Format.B8G8R8A8_UNorm, dxDevice, name)
        {

        }

        public OnePixelTexture(Color4 pixelColor, SharpDX.DXGI.Format dxgiFormat, DXDevice dxDevice = null, string name = null)
            : base(name)
        {
            // For example, R32G32B32A32_Float needs 16 bytes per pixel and is rejected, because
            // the pixel is always stored in a 4-byte array.
            if (SharpDX.DXGI.FormatHelper.SizeOfInBytes(dxgiFormat) > 4)
                throw new ArgumentOutOfRangeException("dxgiFormat", "Size of dxgiFormat must not be more then 4 bytes");

            _pixelColor = pixelColor;
            _dxgiFormat = dxgiFormat;

            _bytes = new Byte[4];
            UpdateBytes();

            if (dxDevice != null)
                InitializeResources(dxDevice);
        }

        public static ShaderResourceView CreateOnePixelTexture(Device device, Color4 color, SharpDX.DXGI.Format dxgiFormat = SharpDX.DXGI.Format.B8G8R8A8_UNorm)
        {
            var textureColor = new byte[4];

            // Each channel is scaled from 0..1 to 0..255 and truncated, so Red 0.5 gives 127. The
            // byte order matches B8G8R8A8.
            textureColor[0] = (byte)(color.Blue * 255);
            textureColor[1] = (byte)(color.Green * 255);
            textureColor[2] = (byte)(color.Red * 255);
            textureColor[3] = (byte)(color.Alpha * 255);

            return TextureLoader.CreateShaderResourceView(device, textureColor, 1, 1, 4, dxgiFormat);
        }

        private void UpdateBytes()
        {
            // Uses the same conversion as CreateOnePixelTexture: Color4(1, 0.5, 0, 1) becomes the
            // bytes 0, 127, 255, 255.
            _bytes[0] = (byte)(_pixelColor.Blue * 255);
            _bytes[1] = (byte)(_pixelColor.Green * 255);
            _bytes[2] = (byte)(_pixelColor.Red * 255);
            _bytes[3] = (byte)(_pixelColor.Alpha * 255);
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            base.OnInitializeResources(dxDevice);

            CheckShaderResourceView();
        }

        private void CheckShaderResourceView()
        {
            if (_shaderResourceView == null)
                CreateShaderResourceView();
        }
        
        private void CreateShaderResourceView()
        {
            if (parentDXDevice == null)
                throw new Exception("OnePixelTexture was not yet initialized. Call InitializeResources or create OnePixelTexture with dxDevice property before getting ShaderResourceView.");

            var textureDescription = new Texture2DDescription()
            {
                Width             = 1,
                Height            = 1,
                ArraySize         = 1,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage             = ResourceUsage.Dynamic,
                CpuAccessFlags    = CpuAccessFlags.None,
                Format            = _dxgiFormat
            };

            // These assignments replace values from the initializer, so the texture ends up with
            // Default usage, one mip level and shader-resource binding. Default usage is what
            // allows UpdateSubresource writes.
            textureDescription.MipLevels = 1;
            textureDescription.Usage = ResourceUsage.Default;
            textureDescription.BindFlags = BindFlags.ShaderResource;
            textureDescription.OptionFlags = ResourceOptionFlags.None;

            _texture2D = new Texture2D(parentDXDevice.Device, textureDescription);
            // Fills the pixel with the current color before the view is created.
            UpdateResourceData();

            var shaderResourceDescription = new ShaderResourceViewDescription()
            {
                Format = textureDescription.Format,
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            };

            _shaderResourceView = new ShaderResourceView(parentDXDevice.Device, _texture2D, shaderResourceDescription);
        }

        private void UpdateResourceData()
        {
            // Returns early until CreateShaderResourceView has made the texture. The upload below
            // passes 4 as both row and depth pitch, since the whole resource is one 4-byte pixel.
            if (_texture2D == null)
                return;

            // Copy texture data from RAM to VRAM
            parentDXDevice.Device.ImmediateContext.UpdateSubresource(_bytes, _texture2D, 0, _bytes.Length, _bytes.Length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The view is released before the texture it was created on. Both fields are
                // nulled, so a second Dispose skips them.
                if (_shaderResourceView != null)
                {
                    _shaderResourceView.Dispose();
                    _shaderResourceView = null;
                }

                if (_texture2D != null)
                {
                    _texture2D.Dispose();
                    _texture2D = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
