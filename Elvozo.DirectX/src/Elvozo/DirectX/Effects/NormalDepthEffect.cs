/*
 * Renders geometry into an off-screen target as per-pixel normal and depth values, for use by a
 * later SSAO pass. OnInitializeResources creates the two GPU constant buffers.
 * OnApplyPerFrameSettings must run before any ApplyMaterial call in a frame: it captures the
 * device context and states manager, drops the cached shaders, fills and uploads the per-frame
 * constants, and decides whether output values are normalized. ApplyMaterial then uploads the
 * per-object constants only when they change, binds both buffers, picks one of several lazily
 * loaded vertex/pixel shader variants through GetShaderResources, and sets the culling, depth and
 * blend states.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// NormalDepthEffect supports scene rendering to an off-screen surface that is created for SSAO that is performed in SsaoEffect.
    /// <br/>
    /// Each pixel stores 4 components: x, y, z represent the normalized normal to the surface of the model, and w represents the distance from the camera to the surface of the model.
    /// </summary>
    public class NormalDepthEffect : Effect
    {
        public const string EffectName = "NormalDepthEffect";

        static object s_thisLockObject = new object();

        // Constant buffers
        // Must be a multiple of 16
        [StructLayout(LayoutKind.Explicit, Size = 160)]
        private struct PerFrameConstants
        {
            /// <summary>
            /// Two 64-byte matrices occupy bytes 0 to 127, so the two floats that follow start at
            /// 128 and 132.
            /// </summary>
            [FieldOffset(0)]
            public Matrix ViewProjectionMatrix; // 64 bytes

            [FieldOffset(64)]
            public Matrix ViewMatrix; // 64 bytes

            [FieldOffset(128)]
            public float HandednessSign;

            [FieldOffset(132)]
            public float FarPlaneDistance;

            /// <summary>
            /// CameraPosition starts at 144 rather than 136 because HLSL packing does not let a
            /// float3 cross a 16-byte boundary (136 + 12 = 148 would cross 144); 144 + 12 = 156,
            /// and the padding float fills the struct up to 160 = 10 × 16 bytes.
            /// </summary>
            [FieldOffset(144)]
            public Vector3 CameraPosition;

            // Padding to a multiple of 16 bytes
            [FieldOffset(156)]
            private float Padding;

            /// <summary>
            /// Must equal the Size in the StructLayout attribute; it is the byte size passed to
            /// CreateConstantBuffer.
            /// </summary>
            public const int BufferSize = 160;
        }

        /// <summary>
        /// Layout: 64 + 64 bytes of matrices end at 128, BackFaceSign takes 4 bytes, and a 12-byte
        /// padding vector brings the total to 144 = 9 × 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        private struct PerObjectConstants
        {
            [FieldOffset(0)]
            public Matrix WorldMatrix;    // 64 bytes

            [FieldOffset(64)]
            public Matrix WorldInverseTransposeMatrix; // 64 bytes

            /// <summary>
            /// Set by ApplyMaterial to -1 or 1; it stays 0 only until the first ApplyMaterial after
            /// the buffer is created, which guarantees that the first call sees a change and
            /// uploads.
            /// </summary>
            [FieldOffset(128)]
            public float BackFaceSign;

            // Padding to a multiple of 16 bytes
            [FieldOffset(132)]
            private Vector3 Padding;

            public const int BufferSize = 144;
        }

        /// <summary>
        /// CPU-side copy of the per-frame constants; it is filled in OnApplyPerFrameSettings and
        /// copied to _perFrameConstantsGpuBuffer with UpdateSubresource.
        /// </summary>
        private PerFrameConstants _perFrameConstantsBuffer;
        private SharpDX.Direct3D11.Buffer _perFrameConstantsGpuBuffer;

        /// <summary>
        /// CPU-side copy of the per-object constants; ApplyMaterial compares against it to skip
        /// uploads when nothing changed since the previous geometry.
        /// </summary>
        private PerObjectConstants _perObjectConstantsBuffer;
        private SharpDX.Direct3D11.Buffer _perObjectConstantsGpuBuffer;

        private Matrix _viewProjectionMatrix;
        /// <summary>
        /// True while the GPU per-object buffer holds identity matrices, so consecutive
        /// identity-transform geometries skip re-uploading; it is reset at the start of every
        /// frame.
        /// </summary>
        private bool _isIdentityMatrixUploaded;

        private DXDevice _dxDevice;
        private DeviceContext _deviceContext;

        private ContextStatesManager _contextStatesManager;


        // Shaders
        //resources
        private SharedDXResourceWrapper<VertexShader> _vertexShader_Normalized;
        /// <summary>
        /// Each shader field is paired with the input layout returned when that shader was loaded;
        /// the pairs stay null until GetVertexShader first needs them and are nulled again by
        /// UnloadResources.
        /// </summary>
        private SharedDXResourceWrapper<InputLayout> _vertexLayout_Normalized;
        private SharedDXResourceWrapper<VertexShader> _vertexShader_Actual;
        private SharedDXResourceWrapper<InputLayout> _vertexLayout_Actual;

        private SharedDXResourceWrapper<VertexShader> _vertexShader_Normalized_Instanced;
        private SharedDXResourceWrapper<InputLayout> _vertexLayout_Normalized_Instanced;
        private SharedDXResourceWrapper<VertexShader> _vertexShader_Actual_Instanced;
        private SharedDXResourceWrapper<InputLayout> _vertexLayout_Actual_Instanced;

        /// <summary>
        /// The Ssao variants are selected whenever TransformNormalsToViewSpace is true, whatever
        /// the normalization setting.
        /// </summary>
        private SharedDXResourceWrapper<VertexShader> _vertexShader_SsaoOut;
        private SharedDXResourceWrapper<InputLayout> _vertexLayout_SsaoOut;
        private SharedDXResourceWrapper<VertexShader> _vertexShader_SsaoOut_Instanced;
        private SharedDXResourceWrapper<InputLayout> _vertexLayout_SsaoOut_Instanced;

        /// <summary>
        /// Only two pixel shaders exist; the choice between them depends only on the normalization
        /// flag.
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _pixelShader_Normalized;
        private SharedDXResourceWrapper<PixelShader> _pixelShader_Actual;

        //files
        private const string ShaderPathPrefix = "NormalDepth.";

        /// <summary>
        /// When null, OnApplyPerFrameSettings derives normalization from the back buffer format;
        /// when set, its value is used as is.
        /// </summary>
        public bool? NormalizeValues { get; set; }
        /// <summary>
        /// Normalization decision resolved once per frame and used by every ApplyMaterial call in
        /// that frame.
        /// </summary>
        bool _isNormalizedValues;

        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        /// <summary>
        /// Switches the vertex shader to the Ssao variants; the pixel shader is still chosen by
        /// normalization only.
        /// </summary>
        public bool TransformNormalsToViewSpace { get; set; }

        public NormalDepthEffect()
            : base(EffectName)
        {
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized)
                return;

            // parentDXDevice must be set before InitializeResources, because UpdateConstantBuffers
            // creates the buffers through it.
            parentDXDevice = dxDevice;

            InitializeResources();

            base.OnInitializeResources(dxDevice);
        }

        private void InitializeResources()
        {
            UpdateConstantBuffers();
        }

        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // The context, states manager and constant buffers are kept in instance fields and
            // overwritten on each call, so rendering from another thread is rejected instead of
            // sharing them.
            if (!renderingContext.DXScene.IsOnMainRenderThread())
                throw new DXEngineException("NormalDepthEffect does not support multi-threaded rendering can be only executed on the main rendering thread (the thread that was used to create the DXScene).");

            _dxDevice = renderingContext.DXScene.DXDevice;
            _deviceContext = renderingContext.DeviceContext;
            _contextStatesManager = renderingContext.ContextStatesManager;

            // Disposes and nulls all cached shader wrappers, so the first ApplyMaterial of each
            // frame loads its variant again from EffectsManager.
            UnloadResources();

            _viewProjectionMatrix = camera.GetViewProjection();

            //
            // Update PerFrameConstantsBuffer
            //
            _perFrameConstantsBuffer.ViewProjectionMatrix = _viewProjectionMatrix;
            _perFrameConstantsBuffer.ViewMatrix = camera.View;
            _perFrameConstantsBuffer.CameraPosition = camera.GetCameraPosition();
            _perFrameConstantsBuffer.FarPlaneDistance = camera.FarPlaneDistance;

            bool rightHanded = true;

            var leftRightHandedCoordinateSystem = camera as ILeftRightHandedCoordinateSystem;
            if (leftRightHandedCoordinateSystem != null)
                rightHanded = leftRightHandedCoordinateSystem.IsRightHandedCoordinateSystem;

            // Defaults to right-handed, giving -1, when the camera does not implement
            // ILeftRightHandedCoordinateSystem; a left-handed camera gives +1.
            _perFrameConstantsBuffer.HandednessSign = rightHanded ? -1f : 1f;

            renderingContext.DeviceContext.UpdateSubresource(ref _perFrameConstantsBuffer, _perFrameConstantsGpuBuffer);

            //
            // Update PerObjectConstantsBuffer
            //
            _perObjectConstantsBuffer.WorldMatrix = Matrix.Zero; // This will be updated on the first Apply
            // Together with zeroing WorldMatrix, this makes the first geometry of the frame upload
            // its matrices whether or not its transform is identity.
            _isIdentityMatrixUploaded = false;


            // When NormalizeValues is not set, the values are normalized for all back buffer formats except the FP16 and FP32 formats.
            if (NormalizeValues != null)
            {
                _isNormalizedValues = NormalizeValues.Value;
            }
            else
            {
                var backBufferFormat = renderingContext.CurrentBackBufferDescription.Format;

                // Example: an R16G16B16A16_Float or R32G32B32A32_Float back buffer gives false, so
                // the actual values are written; any other format, such as R8G8B8A8_UNorm, gives
                // true.
                _isNormalizedValues = (backBufferFormat != Format.R32G32B32A32_Float && backBufferFormat != Format.R16G16B16A16_Float);
            }
        }
        
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // Collects every per-object change so that the buffer is uploaded at most once per
            // call.
            bool cbNeedsUpdate = false;

            // Make sure resources are created
            UpdateConstantBuffers();

            var twoSidedMaterial = material as ITwoSidedMaterial;
            bool isTwoSided = twoSidedMaterial != null && twoSidedMaterial.IsTwoSided;

            // PerObject settings
            float backFaceSign = renderableGeometry.IsBackFaceMaterial && !isTwoSided ? -1.0f : 1.0f;

            // Only a back-face material on a one-sided material gives -1; the back face of a
            // two-sided material keeps 1.
            if (_perObjectConstantsBuffer.BackFaceSign != backFaceSign)
            {
                _perObjectConstantsBuffer.BackFaceSign = backFaceSign;
                cbNeedsUpdate = true;
            }

            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                if (_isIdentityMatrixUploaded == false)
                {
                    cbNeedsUpdate = true;

                    _perObjectConstantsBuffer.WorldMatrix = Matrix.Identity;
                    _perObjectConstantsBuffer.WorldInverseTransposeMatrix = Matrix.Identity;

                    _isIdentityMatrixUploaded = true;
                }
            }
            else
            {
                // The _isIdentityMatrixUploaded check forces an upload right after an identity
                // geometry, even when the fast comparison reports the matrices as equal.
                if (!CommonUtils.CompareMatricesFast(ref _perObjectConstantsBuffer.WorldMatrix, ref renderableGeometry.WorldMatrix) || _isIdentityMatrixUploaded)
                {
                    _perObjectConstantsBuffer.WorldMatrix = renderableGeometry.WorldMatrix;
                    _perObjectConstantsBuffer.WorldInverseTransposeMatrix = renderableGeometry.WorldInverseTransposeMatrix;

                    cbNeedsUpdate = true;
                }

                // Cleared because the GPU buffer now holds this geometry's matrix, so the next
                // identity geometry must upload again.
                _isIdentityMatrixUploaded = false;
            }

            // Instanced primitives need the instanced vertex shaders and input layouts.
            var isInstancedObject = renderableGeometry is RenderableInstancedObjectsPrimitive;

            if (cbNeedsUpdate)
            {
                _deviceContext.UpdateSubresource(ref _perObjectConstantsBuffer, _perObjectConstantsGpuBuffer);
            }

            // Per-frame constants are bound to slot 0 and per-object constants to slot 2, for both
            // the vertex and the pixel stage.
            _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameConstantsGpuBuffer, 0);
            _contextStatesManager.SetPixelShaderConstantBuffer(_perFrameConstantsGpuBuffer, 0);

            _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsGpuBuffer, 2);
            _contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantsGpuBuffer, 2);

            // Normals could already be in view space 
            // or normals could be transformed to view space in this shader class
            SharedDXResourceWrapper<VertexShader> shader;
            SharedDXResourceWrapper<InputLayout> layout;
            SharedDXResourceWrapper<PixelShader> pixelShader;
            // Example: normalized values with an instanced, non-transformed object yield
            // NormalDepth_Instanced_Normalized.vs with NormalDepth_Normalized.ps.
            GetShaderResources(_isNormalizedValues, isInstancedObject, TransformNormalsToViewSpace, out shader, out layout, out pixelShader);

            _contextStatesManager.VertexShader = shader.Resource;
            _contextStatesManager.InputLayout = layout.Resource;

            _contextStatesManager.PixelShader = pixelShader.Resource;

            // Cleared so that a geometry shader set by a previously applied effect does not stay
            // in the pipeline.
            _contextStatesManager.GeometryShader = null;


            bool isFrontCCW = renderableGeometry.IsFrontCounterClockwise;

            // A back-face material is drawn with the winding reversed, so the front face
            // definition is flipped.
            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCCW = !isFrontCCW;

            SharpDX.Direct3D11.RasterizerState rasterizerState;

            if (isTwoSided)
            {
                rasterizerState = parentDXDevice.CommonStates.CullNone;
            }
            else
            {
                // The face opposite to the front winding is culled. Example: front
                // counter-clockwise with a back-face material gives isFrontCCW false, so
                // CullCounterClockwise is used.
                rasterizerState = (isFrontCCW) ? parentDXDevice.CommonStates.CullClockwise : parentDXDevice.CommonStates.CullCounterClockwise;
            }

            // isFrontCCW is passed even when culling is off, so the states manager knows the
            // winding in use.
            _contextStatesManager.SetRasterizerState(rasterizerState, isFrontCCW);


            _contextStatesManager.DepthStencilState = _dxDevice.CommonStates.DefaultOpaqueDepthStencilState;
            _contextStatesManager.BlendState = _dxDevice.CommonStates.Opaque;
        }

        /// <summary>
        /// The six calls load all six vertex shader variants and both pixel shaders, because the
        /// two combinations that are skipped (actual values with view-space normals) reuse the Ssao
        /// vertex shaders and the Actual pixel shader.
        /// </summary>
        public override void PreloadShaders()
        {
            // Preload the most commonly used shaders:

            SharedDXResourceWrapper<VertexShader> shader;
            SharedDXResourceWrapper<InputLayout> layout;
            SharedDXResourceWrapper<PixelShader> pixelShader;

            GetShaderResources(false, false, false, out shader, out layout, out pixelShader);
            GetShaderResources(false, true, false, out shader, out layout, out pixelShader);

            GetShaderResources(true, false, false, out shader, out layout, out pixelShader);
            GetShaderResources(true, true, false, out shader, out layout, out pixelShader);

            GetShaderResources(true, false, true, out shader, out layout, out pixelShader);
            GetShaderResources(true, true, true, out shader, out layout, out pixelShader);
        }

        /// <summary>
        /// TransformNormalsToViewSpace takes precedence over normalize when picking the vertex
        /// shader, and the pixel shader is chosen separately. Example: normalize = false, instanced
        /// = true, transform = true gives NormalDepth_Instanced_Ssao.vs with NormalDepth_Actual.ps.
        /// </summary>
        private void GetShaderResources(bool normalize, bool isInstancedObject, bool transformNormalsToViewSpace, out SharedDXResourceWrapper<VertexShader> shaderResource, out SharedDXResourceWrapper<InputLayout> layoutResource, out SharedDXResourceWrapper<PixelShader> pixelShaderResource)
        {
            if (transformNormalsToViewSpace)
            {
                if (isInstancedObject)
                    GetVertexShader("NormalDepth_Instanced_Ssao.vs", true, ref _vertexShader_SsaoOut_Instanced, ref _vertexLayout_SsaoOut_Instanced, out shaderResource, out layoutResource);
                else
                    GetVertexShader("NormalDepth_Ssao.vs", true, ref _vertexShader_SsaoOut, ref _vertexLayout_SsaoOut, out shaderResource, out layoutResource);
            }
            else if (normalize)
            {
                if (isInstancedObject)
                    GetVertexShader("NormalDepth_Instanced_Normalized.vs", true, ref _vertexShader_Normalized_Instanced, ref _vertexLayout_Normalized_Instanced, out shaderResource, out layoutResource);
                else
                    GetVertexShader("NormalDepth_Normalized.vs", true, ref _vertexShader_Normalized, ref _vertexLayout_Normalized, out shaderResource, out layoutResource);
            }
            else
            {
                if (isInstancedObject)
                    GetVertexShader("NormalDepth_Instanced_Actual.vs", true, ref _vertexShader_Actual_Instanced, ref _vertexLayout_Actual_Instanced, out shaderResource, out layoutResource);
                else
                    GetVertexShader("NormalDepth_Actual.vs", true, ref _vertexShader_Actual, ref _vertexLayout_Actual, out shaderResource, out layoutResource);
            }

            if (normalize)
            {
                if (_pixelShader_Normalized == null)
                    _pixelShader_Normalized = parentDXDevice.EffectsManager.GetPixelShader(ShaderPathPrefix + "NormalDepth_Normalized.ps", true);

                pixelShaderResource = _pixelShader_Normalized;
            }
            else
            {
                if (_pixelShader_Actual == null)
                    _pixelShader_Actual = parentDXDevice.EffectsManager.GetPixelShader(ShaderPathPrefix + "NormalDepth_Actual.ps", true);

                pixelShaderResource = _pixelShader_Actual;
            }
        }

        /// <summary>
        /// Loads the shader only when the cached field is null. Otherwise the cached shader and
        /// layout are returned unchanged, and the instanced flag has no effect.
        /// </summary>
        private void GetVertexShader(string shaderFileName, bool useInstancedInputLayout, ref SharedDXResourceWrapper<VertexShader> vertexShader, ref SharedDXResourceWrapper<InputLayout> inputLayout, out SharedDXResourceWrapper<VertexShader> shaderResource, out SharedDXResourceWrapper<InputLayout> layoutResource)
        {
            if (vertexShader == null)
            {
                // With the instanced flag the standard instanced input elements are used; without
                // it, elements for position and normal only.
                var inputElements = useInstancedInputLayout ? InputElementFactory.GetStandardInstancedInputElements(false)
                                                            : InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal);

                // EffectsManager returns the input layout through the ref field, so the cached
                // shader and its layout stay paired.
                vertexShader = parentDXDevice.EffectsManager.GetVertexShader(ShaderPathPrefix + shaderFileName, inputElements, out inputLayout, true);
            }

            shaderResource = vertexShader;
            layoutResource = inputLayout;
        }
        
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Shader wrappers are released first, then the GPU constant buffers;
                    // base.Dispose runs in the finally block even if a release throws.
                    UnloadResources();
                    DisposeHelper.DisposeAndNullify(ref _perFrameConstantsGpuBuffer);
                    DisposeHelper.DisposeAndNullify(ref _perObjectConstantsGpuBuffer);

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

        /// <summary>
        /// DisposeAndNullify leaves every field null, so GetShaderResources treats every variant as
        /// not yet loaded.
        /// </summary>
        private void UnloadResources()
        {
            DisposeHelper.DisposeAndNullify(ref _vertexShader_Normalized);
            DisposeHelper.DisposeAndNullify(ref _vertexLayout_Normalized);

            DisposeHelper.DisposeAndNullify(ref _vertexShader_Normalized_Instanced);
            DisposeHelper.DisposeAndNullify(ref _vertexLayout_Normalized_Instanced);

            DisposeHelper.DisposeAndNullify(ref _vertexShader_Actual);
            DisposeHelper.DisposeAndNullify(ref _vertexLayout_Actual);

            DisposeHelper.DisposeAndNullify(ref _vertexShader_Actual_Instanced);
            DisposeHelper.DisposeAndNullify(ref _vertexLayout_Actual_Instanced);

            DisposeHelper.DisposeAndNullify(ref _vertexShader_SsaoOut);
            DisposeHelper.DisposeAndNullify(ref _vertexLayout_SsaoOut);

            DisposeHelper.DisposeAndNullify(ref _vertexShader_SsaoOut_Instanced);
            DisposeHelper.DisposeAndNullify(ref _vertexLayout_SsaoOut_Instanced);

            DisposeHelper.DisposeAndNullify(ref _pixelShader_Actual);
            DisposeHelper.DisposeAndNullify(ref _pixelShader_Normalized);
        }

        private void UpdateConstantBuffers()
        {
            // Create the constant buffers if needed (this can happen only when the first method is called or when DXDevice changes)
            if (_perFrameConstantsGpuBuffer == null)
            {
                // A new struct resets the CPU copy to all zeros, so stale values from an earlier
                // buffer are not compared against.
                _perFrameConstantsBuffer = new PerFrameConstants();
                _perFrameConstantsGpuBuffer = parentDXDevice.CreateConstantBuffer(PerFrameConstants.BufferSize, "NormalDepthEffect_perFrameConstantsBuffer");
            }

            if (_perObjectConstantsGpuBuffer == null)
            {
                _perObjectConstantsBuffer = new PerObjectConstants();
                _perObjectConstantsGpuBuffer = parentDXDevice.CreateConstantBuffer(PerObjectConstants.BufferSize, "NormalDepthEffect_perObjectConstantsBuffer");
            }
        }
    }
}
