using System;
using System.Linq;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Serialization;
using Elvozo.Utilities;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Texture2D = SharpDX.Direct3D11.Texture2D;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// PixelMaterial is used to display simple sprites (colored pixels or textured sprites).
    /// Each sprite requires a 3D position (as a Point3D), pixel color (as a Color4), and pixel size - defined in screen pixels (as a float).
    /// PixelMaterial has also support for simple sprites when the PixelMaterial has defined a texture. In this case the PixelColor color is used as a color mask for the texture. So when the textured sprite uses all white colors then in pixel is defined with a PixelColor color, if some other color is defined in the texture then this color is multiplied with the PixelColor color.
    /// </summary>
    /// <remarks>
    /// It provides <see cref="HasTransparency"/>, <see cref="ReadZBuffer"/> and <see cref="WriteZBuffer"/> 
    /// properties so the users have a basic control over the used <see cref="RenderState"/> during the rendering.
    /// </remarks>
    public class PixelMaterial : Material, IPixelMaterial, IVertexColorMaterial, IVertexScalesMaterial, IZBufferStateMaterial, ITransparentMaterial, IDiffuseTextureMaterial
    {
        #region Private Constants

        /// <summary>
        /// Passed to DXEngineLogger.WarnWithId as the reporting object; it stays null, so warnings
        /// are identified by the material Id alone.
        /// </summary>
        private static readonly object _reportHelper = null;

        /// <summary>
        /// Per-vertex stride of the colors buffer: four 32-bit floats (RGBA). It is used both for
        /// the total byte size (16 * count) and for the binding stride, so it must match the Color4
        /// layout.
        /// </summary>
        private const int _pixelColorsSizeOf = 16; // size of Color4 in bytes
        /// <summary>
        /// Per-vertex stride of the sizes buffer: one 32-bit float. For 1000 pixels the buffer is 4
        /// * 1000 = 4000 bytes.
        /// </summary>
        private const int _pixelSizesSizeOf = 4;   // size of float in bytes
        #endregion

        #region Private Variables

        /// <summary>
        /// Shared effect taken from the device's EffectsManager in OnInitializeResources; it is
        /// disposed in Dispose, whether or not this material created it.
        /// </summary>
        private PixelEffect _pixelEffect;

        #region Dynamic Buffers

        // we use dynamic buffers only for PixelColors and PixelSizes
        // static properties (PixelSize, pixelsTexture, TextureSize, SamplerState, textureBlendState) are passed to shader as material parameters

        private Color4[] _pixelColors;
        /// <summary>
        /// When null or empty, no sizes buffer exists and the binding is a default (empty)
        /// VertexBufferBinding.
        /// </summary>
        private float[] _pixelSizes;

        // When CreateDynamicBuffer is false, then we create the buffers directly from arrays of PixelColors and PixelSizes.
        // In this case we store them in _pixelColorsVertexStaticBuffer and _pixelSizesVertexStaticBuffer so we can check then that we need to update them when PixelColors or PixelSizes arrays change
        private Buffer _pixelColorsVertexStaticBuffer;
        /// <summary>
        /// Stays 0 whenever no buffer exists, so a later array of the same length still has to pass
        /// the null check before the buffer is mapped.
        /// </summary>
        private int _pixelColorsVertexStaticBufferSize; // number of vertices in the buffer; used to detect when buffer needs to be recreated
        /// <summary>
        /// Records the usage the buffer was created with. An Immutable buffer cannot be mapped, so
        /// the map path is taken only when both this flag and CreateDynamicBuffer are true.
        /// </summary>
        private bool _pixelColorsVertexStaticBufferIsDynamicBuffer;

        private Buffer _pixelSizesVertexStaticBuffer;
        /// <summary>
        /// Element count, not bytes; the buffer is mapped only when the new array has exactly this
        /// length.
        /// </summary>
        private int _pixelSizesVertexStaticBufferSize; // number of vertices in the buffer; used to detect when buffer needs to be recreated
        /// <summary>
        /// Same role as the colors flag: it guards against mapping an Immutable buffer.
        /// </summary>
        private bool _pixelSizesVertexStaticBufferIsDynamicBuffer;

        private Color4 _pixelColor;

        private float _pixelSize;              // defined in screen pixels
        /// <summary>
        /// Only stored here and exposed through IsWorldSize; how it affects sizing depends on the
        /// effect that reads it.
        /// </summary>
        private bool _isWorldSize;             // flag if the PixelSize is defined in screen pixels or in world pixels
        private bool _isCircularPixel;         // flag if the pixel is a circle or a square

        // Flags from IZBufferStateMaterial
        private bool _readZBuffer;
        /// <summary>
        /// Set to true by the constructor, as is _readZBuffer.
        /// </summary>
        private bool _writeZBuffer;

        // Flag to determine if we create a dynamic buffer or not
        private bool _createDynamicBuffer;

        #endregion

        #region DXStandardMaterial Variables

        // Variables from DXStandardMaterial

        private bool _hasTransparency;

        /// <summary>
        /// A default (empty) binding means there is no per-pixel color buffer. The Dispose helpers
        /// reset it to this state.
        /// </summary>
        SharpDX.Direct3D11.VertexBufferBinding _pixelColorsVertexBufferBinding;
        /// <summary>
        /// A default (empty) binding means there is no per-pixel size buffer.
        /// </summary>
        SharpDX.Direct3D11.VertexBufferBinding _pixelSizesVertexBufferBinding;

        // Flags from ITextureMaterial
        private string _textureResourceName;
        /// <summary>
        /// Holds either null or a one-element array; SetTexture only ever sets one texture.
        /// </summary>
        private ShaderResourceView[] _diffuseTextures;
        /// <summary>
        /// When SetTexture gets a texture but a null sampler, this keeps the previous sampler
        /// array; only the no-texture path clears it.
        /// </summary>
        private SharpDX.Direct3D11.SamplerState[] _samplerStates;

        // Variables from IAlphaMaterial
        private SharpDX.Direct3D11.BlendState _textureBlendState;
        /// <summary>
        /// SetTexture always sets this to 0.5, with or without a texture.
        /// </summary>
        private float _alphaClipThreshold;
        /// <summary>
        /// Size2.Empty when there is no texture. Its units follow IsWorldSize: world units when
        /// true, screen pixels when false.
        /// </summary>
        private Size2 _textureSize;

        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the the color of the pixel.
        /// The default value is Color4.White.
        /// </summary>
        public Color4 PixelColor
        {
            // Also decides the rendering queue: an alpha below 1 sends the geometry to the
            // transparent queue.
            get { return _pixelColor; }
            set { _pixelColor = value; }
        }

        /// <summary>
        /// Gets or sets the size of the pixel.
        /// The default value is 1.
        /// </summary>
        public float PixelSize
        {
            get { return _pixelSize; }
            set { _pixelSize = value; }
        }

        /// <summary>
        /// Gets or sets whether the PixelSize and pixelStride IS in the world units (true) or in screen pixels (false).
        /// The default value is false - PixelSize is defined in screen pixels.
        /// </summary>
        public bool IsWorldSize
        {
            get { return _isWorldSize; }
            set { _isWorldSize = value; }
        }

        /// <summary>
        /// Gets or sets whether the pixels are defined as circles instead of squares.
        /// The default value is false - the pixels are rendered as squares.
        /// </summary>
        public bool IsCircularPixel
        {
            get { return _isCircularPixel; }
            set { _isCircularPixel = value; }
        }

        /// <summary>
        /// Gets or sets information if the rendered geometry should read from the Z buffer when it is rendered.
        /// The default value is true.
        /// </summary>
        public bool ReadZBuffer
        {
            get { return _readZBuffer; }
            set { _readZBuffer = value; }
        }

        /// <summary>
        /// Gets or sets information if the rendered geometry should write to the Z buffer when it is rendered.
        /// The default value is true.
        /// </summary>
        public bool WriteZBuffer
        {
            get { return _writeZBuffer; }
            set { _writeZBuffer = value; }
        }

        /// <summary>
        /// Get or sets boolean value that defines if the created vertex buffer is static or dynamic.
        /// This value needs to be set before the PixelMaterial is initialized.
        /// The default value is false..
        /// </summary>
        public bool CreateDynamicBuffer
        {
            get { return _createDynamicBuffer; }
            set { _createDynamicBuffer = value; }
        }

        /// <summary>
        /// Gets an array of PixelColors that are used for each pixel that is rendered.
        /// If this value is null then PixelColor is used for all pixels.
        /// </summary>
        public Color4[] PixelColors
        {
            // Returns the caller's array, not a copy. Changing elements in place does not update
            // the GPU buffer until UpdatePixelColors is called.
            get { return _pixelColors; }
            set
            {
                // Before initialization the array is only stored; OnInitializeResources uploads it
                // later. After initialization the GPU buffer is updated at once.
                _pixelColors = value;

                // UpdatePixelColors throws when there is no device, so the call is skipped before
                // initialization.
                if (parentDXDevice != null)
                    UpdatePixelColors();
            }
        }

        /// <summary>
        /// Gets an array of PixelSizes that are used for each pixel that is rendered.
        /// If this value is null then PixelSize is used for all pixels.
        /// </summary>
        public float[] PixelSizes
        {
            // Returns the caller's array; changes made in place need an explicit UpdatePixelSizes
            // call.
            get { return _pixelSizes; }
            set
            {
                _pixelSizes = value;

                // Skipped before initialization because UpdatePixelSizes throws when there is no
                // device.
                if (parentDXDevice != null)
                    UpdatePixelSizes();
            }
        }

        /// <summary>
        /// Gets or sets if the material has transparency
        /// </summary>
        public bool HasTransparency
        {
            get { return _hasTransparency; }
            set { _hasTransparency = value; }
        }


        /// <summary>
        /// Buffer binding for per-vertex colors, stride 16. It is empty when PixelColors is null or
        /// empty.
        /// </summary>
        public VertexBufferBinding VertexColorsVertexBufferBinding
        {
            get { return _pixelColorsVertexBufferBinding; }
            private set {  _pixelColorsVertexBufferBinding = value; }
        }

        /// <summary>
        /// Buffer binding for per-vertex sizes, stride 4. It is empty when PixelSizes is null or
        /// empty.
        /// </summary>
        public VertexBufferBinding VertexScalesVertexBufferBinding
        {
            get { return _pixelSizesVertexBufferBinding; }
            private set { _pixelSizesVertexBufferBinding = value; }
        }

        // From ITextureMaterial
        /// <summary>
        /// TextureResourceName defines the resource name from the assembly that holds the embedded resource
        /// It is used in the serialization/deserialization process and in the PixelGeometryModel3D - to fix the
        /// resources when the model is serialized and then deserialized inside DXEngine
        /// </summary>
        public string TextureResourceName
        {
            get { return _textureResourceName; }
            private set { _textureResourceName = value; }
        }

        /// <summary>
        /// Gets an array with the texture that will be used to texture the pixels.
        /// Texture can be set with the SetTexture method.
        /// </summary>
        public ShaderResourceView[] DiffuseTextures
        {
            get { return _diffuseTextures; }
            private set { _diffuseTextures = value; }
        }

        /// <summary>
        /// Gets an array with the SamplerStates that will be used when the pixel is rendered.
        /// SamplerState is usually set from the TextureParameters class and can be defined with the SetTexture method.
        /// </summary>
        public SharpDX.Direct3D11.SamplerState[] SamplerStates
        {
            get { return _samplerStates; }
            private set { _samplerStates = value; }
        }

        // From IAlphaMaterial
        /// <summary>
        /// Gets a BlendState object that contains information about blending
        /// </summary>
        public SharpDX.Direct3D11.BlendState TextureBlendState
        {
            get { return _textureBlendState; }
            private set { _textureBlendState = value; }
        }

        /// <summary>
        /// Gets the threshold for alpha value. Any texture alpha values below this threshold will be clipped.
        /// </summary>
        public float AlphaClipThreshold
        {
            get { return _alphaClipThreshold; }
            private set { _alphaClipThreshold = value; }
        }

        /// <summary>
        /// Gets the texture size in pixels.
        /// </summary>
        public Size2 TextureSize
        {
            get { return _textureSize; }
            private set { _textureSize = value; }
        }

        /// <summary>
        /// SetTexture defines the texture that will be transfered to the pixel shader at the time of rendering.
        /// </summary>
        /// <param name="pixelTexture">pixel texture</param>
        /// <param name="textureSize">texture size: Size2.Empty if the pixels will be defined with the PixelSize property, texture size in world units if IsWorldSize = true; or texture size in pixels (if IsWorldSize = false)</param>
        /// <param name="colorMask">pixel color mask</param>
        /// <param name="textureSamplerState">texture sampler state</param>
        /// <param name="textureBlendState">texture blend state</param>
        /// <param name="textureResourceName">texture resource name</param>
        public void SetTexture(ShaderResourceView pixelTexture, Size2 textureSize, SharpDX.Color4 colorMask, SharpDX.Direct3D11.SamplerState textureSamplerState = null, SharpDX.Direct3D11.BlendState textureBlendState = null, string textureResourceName = null)
        {
            // PixelColor is set after the texture, and even when pixelTexture is null, so this
            // overload always replaces the color.
            SetTexture(pixelTexture, textureSize, textureSamplerState, textureBlendState, textureResourceName);

            PixelColor = colorMask;
        }

        /// <summary>
        /// SetTexture defines the texture that will be transfered to the pixel shader at the time of rendering.
        /// </summary>
        /// <param name="pixelTexture">pixel texture</param>
        /// <param name="textureSize">texture size: Size2.Empty if the pixels will be defined with the PixelSize property, texture size in world units if IsWorldSize = true; or texture size in pixels (if IsWorldSize = false)</param>
        /// <param name="textureSamplerState">texture sampler state</param>
        /// <param name="textureBlendState">texture blend state</param>
        /// <param name="textureResourceName">texture resource name</param>
        public void SetTexture(ShaderResourceView pixelTexture, Size2 textureSize, SharpDX.Direct3D11.SamplerState textureSamplerState = null, SharpDX.Direct3D11.BlendState textureBlendState = null, string textureResourceName = null)
        {
            // Set even when the texture is null, so a resource name can be stored without a
            // texture.
            TextureResourceName = textureResourceName;

            if (pixelTexture != null)
            {
                DiffuseTextures = new[] { pixelTexture };

                TextureSize = textureSize;

                // A null sampler leaves any earlier SamplerStates in place instead of clearing
                // them.
                if (textureSamplerState != null)
                    SamplerStates = new[] { textureSamplerState };

                // Unlike the sampler, a null blend state here does replace the previous one.
                TextureBlendState = textureBlendState;
            }
            else
            {
                // no texture - reset all texture parameters
                DiffuseTextures = null;
                SamplerStates = null;
                TextureBlendState = null;
                TextureSize = Size2.Empty;
            }

            // Set on both paths, so RemoveTexture also leaves the threshold at 0.5.
            AlphaClipThreshold = 0.5f;
        }

        /// <summary>
        /// Removes a previously set texture by setting all texture values to null.
        /// </summary>
        public void RemoveTexture()
        {
            // Uses the general overload, so PixelColor is left unchanged.
            SetTexture(pixelTexture: null, textureSize: Size2.Empty, textureSamplerState: null, textureBlendState: null, textureResourceName: null);
        }


        /// <summary>
        /// Gets a vector which defines up direction for all pixels. If null then the up direction if based on the camera's up direction - the result is that the pixel always faces the screen in 3D world.
        /// Use the SetFixedUpVector to set
        /// </summary>
        public Vector3? FixedUpVector { get; private set; }

        /// <summary>
        /// Call SetFixedUpVector to set fixed up direction for all pixels in this PixelMaterial.
        /// By default the pixels are placed faced to the camera - this makes it look the pixels a 3D placed 2D shapes.
        /// </summary>
        /// <param name="upVector">up direction for all pixels - <see cref="FixedUpVector"/></param>
        public void SetFixedUpVector(Vector3 upVector)
        {
            // Stored as a nullable value; null means the pixels face the camera.
            FixedUpVector = upVector;
        }

        /// <summary>
        /// Call ResetFixedUpVector to use standard upVector that direct them to the camera - this makes it look the pixels a 3D placed 2D shapes.
        /// </summary>
        public void ResetFixedUpVector()
        {
            FixedUpVector = null;
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelMaterial"/> class.
        /// </summary>
        public PixelMaterial()
            : this(SharpDX.Color4.White, 1f)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelMaterial" /> class and specifies the PixelColor and PixelSize
        /// </summary>
        /// <param name="pixelColor">The specified pixel color.</param>
        /// <param name="pixelSize">Size of the pixel</param>
        public PixelMaterial(SharpDX.Color4 pixelColor, float pixelSize)
        {
            // The default constructor passes White and 1.
            PixelColor = pixelColor;
            PixelSize = pixelSize;

            // We assume that we want to read and write Z buffer values
            ReadZBuffer  = true;
            // Both Z flags start true. _createDynamicBuffer is left false, so buffers are
            // Immutable unless it is set before initialization.
            WriteZBuffer = true;
        }

        #region CreateVertexAndIndexBuffers (+ helper methods)

        /// <summary>
        /// Updates the pixel colors that are defined by the PixelColors array.
        /// </summary>
        public void UpdatePixelColors()
        {
            // Needs a device to create or map buffers. The PixelColors setter checks this before
            // calling.
            if (this.parentDXDevice == null)
                throw new DXEngineException("Cannot call UpdatePixelColors before the PixelMaterial is initialized.");

            // An empty array is handled like null: the old buffer is released and the binding is
            // cleared, so PixelColor is used for all pixels.
            if (_pixelColors == null || _pixelColors.Length == 0)
            {
                DisposeAdditionalPixelColorsBuffers();
                return;
            }

            // One Color4 per pixel; this count is compared with the stored size to decide between
            // mapping and recreating.
            int newBufferSize = _pixelColors.Length;

            // For Vertex buffer we can only use non-dynamic or dynamic with WriteDiscard (http://msdn.microsoft.com/en-us/library/windows/desktop/ff476259(v=vs.85).aspx#Performance_Optimization)
            // but this means that we need to create a new VertexBuffer if size of the _pixelColors has changed.
            
            // We keep this buffer inside _pixelColorsVertexStaticBuffer
            // so we can check if buffer size has changed

            if (CreateDynamicBuffer && _pixelColorsVertexStaticBufferIsDynamicBuffer && _pixelColorsVertexStaticBuffer != null && _pixelColorsVertexStaticBufferSize == newBufferSize)
            {
                // we can update the values with direct mapping
                DeviceContext deviceContext = this.parentDXDevice.ImmediateContext;

                // WriteDiscard hands back fresh memory, so the whole array must be written each
                // time. A partial write would leave the rest undefined.
                DataStream dataStream;
                deviceContext.MapSubresource(_pixelColorsVertexStaticBuffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);

                // The length equals the buffer's element count (checked above), so the write fills
                // the buffer exactly.
                dataStream.WriteRange(_pixelColors);

                // Must always follow MapSubresource; the buffer cannot be used for drawing while
                // it is mapped. An exception in WriteRange would skip this call.
                deviceContext.UnmapSubresource(_pixelColorsVertexStaticBuffer, subresource: 0);
            }
            else
            {
                // We need to create a new buffer when size has chaned or when the CreateDynamicBuffer has chaned
                DisposeAdditionalPixelColorsBuffers();

                // The old buffer was disposed first, so a failure here leaves no buffer and an
                // empty binding. A dynamic buffer needs CPU write access so it can be mapped
                // later; an Immutable one takes its data only here.
                _pixelColorsVertexStaticBuffer = Buffer.Create(this.parentDXDevice.Device,
                    BindFlags.VertexBuffer,
                    _pixelColors,
                    _pixelColorsSizeOf * newBufferSize,
                    CreateDynamicBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                    CreateDynamicBuffer ? CpuAccessFlags.Write : CpuAccessFlags.None,
                    ResourceOptionFlags.None,
                    _pixelColorsSizeOf);

                // Recorded only after Create succeeds, so a failed Create leaves the size at 0
                // from the dispose call.
                _pixelColorsVertexStaticBufferSize = newBufferSize;
                _pixelColorsVertexStaticBufferIsDynamicBuffer = CreateDynamicBuffer;

                // The stride must equal the Color4 size; offset 0 because each buffer holds only
                // this stream.
                this.VertexColorsVertexBufferBinding = new VertexBufferBinding(_pixelColorsVertexStaticBuffer, _pixelColorsSizeOf, 0);

                // Debug names only help with tooling on a debug device.
                if (parentDXDevice.IsDebugDevice)
                    _pixelColorsVertexStaticBuffer.DebugName = (this.Name ?? "PixelMaterial") + "-PixelColorsVertexBuffer";
            }
        }

        /// <summary>
        /// Updates the pixel sizes that are defined by the _pixelSizes array.
        /// </summary>
        public void UpdatePixelSizes()
        {
            // The PixelSizes setter checks for a device before calling, so this guards direct
            // calls only.
            if (this.parentDXDevice == null)
                throw new DXEngineException("Cannot call UpdatePixelSizes before the PixelMaterial is initialized.");

            // Null or empty releases the buffer, and PixelSize then applies to all pixels.
            if (_pixelSizes == null || _pixelSizes.Length == 0)
            {
                DisposePixelSizesBuffer();
                return;
            }

            // One float per pixel. A different count forces the buffer to be recreated.
            int newBufferSize = _pixelSizes.Length;

            // For Vertex buffer we can only use non-dynamic or dynamic with WriteDiscard (http://msdn.microsoft.com/en-us/library/windows/desktop/ff476259(v=vs.85).aspx#Performance_Optimization)
            // but this means that we need to create a new VertexBuffer if size of the _pixelSizes has changed.

            // We keep this buffer inside _pixelSizesVertexStaticBuffer
            // so we can check if buffer size has changed

            if (CreateDynamicBuffer && _pixelSizesVertexStaticBufferIsDynamicBuffer && _pixelSizesVertexStaticBuffer != null && _pixelSizesVertexStaticBufferSize == newBufferSize)
            {
                // we can update the values with direct mapping
                DeviceContext deviceContext = this.parentDXDevice.ImmediateContext;

                // WriteDiscard drops the old contents, so the full array is written below.
                DataStream dataStream;
                deviceContext.MapSubresource(_pixelSizesVertexStaticBuffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);

                dataStream.WriteRange(_pixelSizes);

                // Must pair with the map above before the buffer is bound for drawing.
                deviceContext.UnmapSubresource(_pixelSizesVertexStaticBuffer, subresource: 0);
            }
            else
            {
                // We need to create a new buffer when size has chaned or when the CreateDynamicBuffer has chaned
                DisposePixelSizesBuffer();

                // Same rules as the colors buffer: Immutable needs its data at creation, Dynamic
                // needs CPU write access to be mapped.
                _pixelSizesVertexStaticBuffer = Buffer.Create(
                    this.parentDXDevice.Device,
                    BindFlags.VertexBuffer,
                    _pixelSizes,
                    _pixelSizesSizeOf * newBufferSize,
                    CreateDynamicBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                    CreateDynamicBuffer ? CpuAccessFlags.Write : CpuAccessFlags.None,
                    ResourceOptionFlags.None,
                    _pixelSizesSizeOf);

                // Count and usage flag together decide whether the next update can map this
                // buffer.
                _pixelSizesVertexStaticBufferSize = newBufferSize;
                _pixelSizesVertexStaticBufferIsDynamicBuffer = CreateDynamicBuffer;

                // Stride 4 matches one float per vertex.
                this.VertexScalesVertexBufferBinding = new VertexBufferBinding(_pixelSizesVertexStaticBuffer, _pixelSizesSizeOf, 0);

                // A name for graphics debugging tools, set only on a debug device.
                if (parentDXDevice.IsDebugDevice)
                    _pixelSizesVertexStaticBuffer.DebugName = (this.Name ?? "PixelMaterial") + "-PixelSizesVertexBuffer";
            }
        }

        #endregion

        /// <summary>
        /// OnEffectChanged is called when Effect should be changed.
        /// This method return true if effect change was successful.
        /// If it retursn false then the new effect is not compatible with current DXMaterial (e.g. it is not of specific type)
        /// </summary>
        /// <param name="oldEffect">oldEffect</param>
        /// <param name="newEffect">newDXEffect</param>
        /// <returns>true if effect can be changed or false if not.</returns>
        protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
        {
            // Only PixelEffect can consume this material's per-pixel buffers and parameters.
            if (newEffect is PixelEffect)
                return true;

            // The change is refused and logged rather than thrown, so the current effect stays in
            // use.
            DXEngineLogger.WarnWithId(_reportHelper, this.Id, "PixelMaterial's effect change prevented because the new effect was not of PixelEffect type.");
            return false;
        }

        /// <summary>
        /// OnInitializeResources is called from Initialize method after base Initialize was called.
        /// </summary>
        /// <param name="dxDevice">dxDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // An effect already registered on the device is reused before a new one is created.
            _pixelEffect = dxDevice.EffectsManager.GetEffect<PixelEffect>(false, true);
            if (_pixelEffect == null)
            {
                // Effect was not found in the effect manager - create a new one
                _pixelEffect = new PixelEffect();
                // Resources are initialized before registering, so the manager never holds an
                // uninitialized effect.
                _pixelEffect.InitializeResources(dxDevice);

                // It the engine's responsability to dispose the effect
                dxDevice.EffectsManager.RegisterEffect(_pixelEffect);
            }

            // Arrays set before initialization are uploaded here, because the setters skipped the
            // upload while there was no device.
            UpdatePixelColors();
            UpdatePixelSizes();

            // Set last, after the buffers exist.
            Effect = _pixelEffect;
        }
        
        /// <summary>
        /// Returns the RenderingQueue to which the geometry that is using this material should be rendered to.
        /// </summary>
        /// <remarks>
        /// This method is called when the Material's parent GeometryModel3D is queued to be added to the scene - e.g. by calling AddGeometryModelToRenderingQueue method.
        /// 
        /// The RenderingQueue defined by the GetDefaultRenderingQueue is set to geomteryModel.DefaultRenderingQueue (this is used when the scene's parentDXView.UseRenderingQueues property is set to true).
        /// </remarks>
        /// <param name="parentDXScene">parent Dx Scene</param>
        /// <returns>RenderingQueue</returns>
        public override RenderingQueue GetDefaultRenderingQueue(DXScene parentDXScene)
        {
            // Only PixelColor's alpha is checked. Per-pixel alphas in PixelColors, HasTransparency
            // and texture alpha do not change the queue.
            if (this.PixelColor.Alpha < 1)
                return parentDXScene.TransparentRenderingQueue;
            else
                return parentDXScene.OtherGeometryRenderingQueue;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first; the buffers and effect below are released only
            // when disposing is true.
            base.Dispose(disposing);

            if (disposing)
            {
                // The helpers null the buffers, so a second Dispose call does no harm.
                DisposeAdditionalPixelColorsBuffers();
                DisposePixelSizesBuffer();

                if (_pixelEffect != null)
                {
                    // This disposes the effect even when it was taken from EffectsManager and is
                    // also used by other materials.
                    _pixelEffect.Dispose();
                    _pixelEffect = null;
                }
            }
        }

        /// <summary>
        /// Disposes the additional pixel colors buffers that were created by UpdatePixelColors.
        /// </summary>
        private void DisposeAdditionalPixelColorsBuffers()
        {
            // Size and binding are reset together with the buffer, so a later update cannot map a
            // disposed buffer.
            DisposeHelper.DisposeAndNullify(ref _pixelColorsVertexStaticBuffer);
            _pixelColorsVertexStaticBufferSize = 0;

            // An empty binding tells the renderer there are no per-pixel colors.
            VertexColorsVertexBufferBinding = new VertexBufferBinding();
        }

        /// <summary>
        /// Disposes the pixel sizes buffer that were created by UpdatePixelSizes.
        /// </summary>
        private void DisposePixelSizesBuffer()
        {
            // Nulling the field plus size 0 forces the next UpdatePixelSizes to create a new
            // buffer.
            DisposeHelper.DisposeAndNullify(ref _pixelSizesVertexStaticBuffer);
            _pixelSizesVertexStaticBufferSize = 0;

            // An empty binding tells the renderer there are no per-pixel sizes.
            VertexScalesVertexBufferBinding = new VertexBufferBinding();
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            // Name may be null; it is printed as an empty string.
            return string.Format("PixelMaterial ({0}) '{1}': PixelColor: {2}, PixelSize: {3}",
                this.Id,
                this.Name ?? "",
                Material.Color4ToHex(this.PixelColor),
                this.PixelSize);
        }
    }
}
