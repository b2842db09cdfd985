using SharpDX.Direct3D11;
using SharpDX;
using System.Runtime.InteropServices;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// SpriteEffect used for drawing StandardSpriteGraphicsObject2D objects.
    /// </summary>
    public class StandardSpriteEffect : SpriteEffect
    {
        public const string EffectName = "StandardSpriteEffect";

        // Logger is static object because it is shared by all StandardSpriteEffects
        private static object _logger;

        private InputElement[] _inputElements;

        private DXDevice _dxDevice;
        private DeviceContext _deviceContext;
        private ContextStatesManager _contextStatesManager;

        #region PerObjectConstantsBuffer

        // Per Object constant buffer
        private Buffer _perObjectConstantsBuffer;
        // Holder of Per Object constant buffer data
        private SpriteConstants _perObjectConstantsBufferData;

        /// <summary>
        /// A single world matrix of 64 bytes, bound to vertex shader b0.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        private struct SpriteConstants
        {
            // We need to pass WorldMatrix for objects without identity matrix

            [FieldOffset(0)]
            public Matrix WorldMatrix;

            public const int SizeInBytes = 64;
        }

        #endregion

        private bool _isPreviousWorldIdentity; // Used for per world matrix optimization - otherwise vertices are in BatchRender already transformed to final location in world space.


        private SharedDXResourceWrapper<VertexShader> _vertexShader;
        private SharedDXResourceWrapper<PixelShader> _pixelShader;
        private SharedDXResourceWrapper<InputLayout> _inputLayout;

        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position | InputLayoutType.TextureCoordinate | InputLayoutType.Color; }
        }

        public StandardSpriteEffect()
            : base(EffectName)
        {
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized)
                return;

            parentDXDevice = dxDevice;

            OnInitializeEffect();

            base.OnInitializeResources(dxDevice);
        }

        private void OnInitializeEffect()
        {
            _inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.TextureCoordinate | InputLayoutType.Color);

            InitializeBuffers();
        }

        private void SetupShaders()
        {
            if (_vertexShader != null)
                return;

            parentDXDevice.EffectsManager.GetShaders("Sprites.SpriteShader.vs", "Sprites.SpriteShader.ps", _inputElements, out _vertexShader, out _pixelShader, out _inputLayout, true);
        }

        /// <summary>
        /// Called when Shaders should be preloaded that would get used when rendering a scene using this effect.
        /// <para>This can be called on update loading thread for example before the scene is replaced new in the DXScene.</para>
        /// </summary>
        public override void PreloadShaders()
        {
            SetupShaders();
        }

        private void InitializeBuffers()
        {
            _perObjectConstantsBufferData = new SpriteConstants();
            _perObjectConstantsBuffer = parentDXDevice.CreateConstantBuffer(SpriteConstants.SizeInBytes, "StandardSpriteEffect_perObjectConstantsBuffer");
        }

        /// <summary>
        /// Stores the current device, device context and states manager and resets the world matrix state.
        /// </summary>
        /// <param name="renderingContext">RenderingContext</param>
        protected override void OnApplyPerFrameSettings(RenderingContext renderingContext)
        {
            if (!renderingContext.DXScene.IsOnMainRenderThread())
                throw new DXEngineException("StandardSpriteEffect does not support multi-threaded rendering can be only executed on the main rendering thread (the thread that was used to create the DXScene).");

            _dxDevice = renderingContext.DXScene.DXDevice; // renderingContext as shared DXDevices so the reference will be the same for all

            _deviceContext = renderingContext.DeviceContext;
            _contextStatesManager = renderingContext.ContextStatesManager;

            // Reset each frame so that the first batch always uploads its transform.
            _isPreviousWorldIdentity = false;
        }


        /// <summary>
        /// Applies render batch transformation to ConstantBuffer
        /// </summary>
        /// <param name="isTransformMatrixIdentity">indicates if transformation matrix is identity</param>
        /// <param name="transformMatrix">transformation matrix</param>
        public override void ApplyBatchTransform(bool isTransformMatrixIdentity, ref Matrix transformMatrix)
        {
            bool doUpdates = false;

            SetupShaders(); // the shaders are lazy loaded when the first batch is rendered

            if (isTransformMatrixIdentity)
            {
                if (!_isPreviousWorldIdentity)
                {
                    _perObjectConstantsBufferData.WorldMatrix = Matrix.Identity;
                    _isPreviousWorldIdentity = true;
                    doUpdates = true;
                }
            }
            else
            {
                // Non-identity transforms are uploaded on every call, with no comparison against
                // the previous matrix.
                _perObjectConstantsBufferData.WorldMatrix = transformMatrix;
                _isPreviousWorldIdentity = false;
                doUpdates = true;
            }

            if (doUpdates)
                _deviceContext.UpdateSubresource(ref _perObjectConstantsBufferData, _perObjectConstantsBuffer);

            // The buffer is bound with force, also when its data is unchanged, because another
            // effect may have replaced slot b0 since the last batch.
            _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, slot: 0, forceOverrideExistingBuffer: true);
        }

        /// <summary>
        /// Applies render batch depth stencil state
        /// </summary>
        /// <param name="blendState">blend state to apply</param>
        /// <param name="samplerState">sampler state to apply</param>
        /// <param name="depthStencilState">depth stencil state to apply</param>
        /// <param name="rasterizerState">rasterizer state to apply</param>
        public override void ApplyBatchStates(BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState)
        {
            SetupShaders(); // the shaders are lazy loaded when the first batch is rendered

            // These assume SetupShaders succeeded. A null wrapper would throw here.
            _contextStatesManager.InputLayout = _inputLayout.Resource;
            _contextStatesManager.VertexShader = _vertexShader.Resource;
            _contextStatesManager.PixelShader = _pixelShader.Resource;
            
            _contextStatesManager.BlendState = blendState;
            _contextStatesManager.SetSamplerState(samplerState, 0);
            _contextStatesManager.DepthStencilState = depthStencilState;
            _contextStatesManager.SetRasterizerState(rasterizerState, null);
        }


        /// <summary>
        /// Applies material texture
        /// </summary>
        /// <param name="texture">texture to apply</param>
        public override void ApplyTextureSetting(ShaderResourceView texture)
        {
            // Set render batch texture
            _contextStatesManager.SetPixelShaderResource(texture, 0);
        }


        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisposeHelper.DisposeAndNullify(ref _vertexShader);
                    DisposeHelper.DisposeAndNullify(ref _pixelShader);
                    DisposeHelper.DisposeAndNullify(ref _inputLayout);

                    DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);

                    _dxDevice = null;
                    _deviceContext = null;
                    _contextStatesManager = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
