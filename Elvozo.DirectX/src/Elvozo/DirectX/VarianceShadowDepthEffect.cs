/*
 * Renders shadow-casting geometry from a light's point of view into a shadow map, and provides a
 * static helper that creates that map as a square texture with render-target and shader-resource
 * views. Initialization builds two input layouts, creates one per-object constant buffer and loads
 * the non-instanced vertex shader and the shared pixel shader. The instanced vertex shader is
 * loaded only when the first instanced primitive arrives. Each frame, SetShadowDepthParameters and
 * OnApplyPerFrameSettings must run before any ApplyMaterial call, because ApplyMaterial reads the
 * stored light matrix and rendering context. ApplyMaterial then uploads the object's world and
 * light matrices and binds shaders and render states.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Lights;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX
{
    public class VarianceShadowDepthEffect : Effect
    {
        public const string EffectName = "VarianceShadowDepthEffect";
        /// <summary>
        /// Prefix for every shader path, so the non-instanced vertex shader becomes
        /// "ShadowMapping." + EffectName + ".vs".
        /// </summary>
        private const string _defaultShaderFolder = "ShadowMapping." ;

        /// <summary>
        /// CPU copy of the shader constant buffer: two 64-byte matrices (offsets 0 and 64), a
        /// 12-byte Vector3 at 128 and 4 bytes of padding, for 144 bytes, a multiple of 16.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Explicit, Size = PerObjectConstants.SizeInBytes)]
        private struct PerObjectConstants
        {
            [FieldOffsetAttribute(0)]
            public Matrix World;

            [FieldOffsetAttribute(64)]
            public Matrix WorldLightViewProjection;

            [FieldOffsetAttribute(128)]
            public Vector3 LightPosition;

            /// <summary>
            /// Fills the rest of the 16-byte register started by LightPosition: 128 + 12 = 140, and
            /// 140 + 4 = 144 = SizeInBytes.
            /// </summary>
            [FieldOffsetAttribute(140)]
            private float _padding;


            public const int SizeInBytes = 144;
        }


        public override InputLayoutType RequiredInputLayoutType => InputLayoutType.Position;


        private static readonly object _staticLockObject = new();

        private SharpDX.Direct3D11.InputElement[] _vertexShaderInputElements;
        private SharpDX.Direct3D11.InputElement[] _instancedVertexShaderInputElements;


        /// <summary>
        /// LightPosition is written once by SetShadowDepthParameters and stays for every object,
        /// while the two matrices are overwritten per object in ApplyMaterial.
        /// </summary>
        private PerObjectConstants _perObjectConstants;
        private Buffer _perObjectConstantsBuffer;

        private SharedDXResourceWrapper<VertexShader> _vertexShaderWrapper = null!;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderWrapper = null!;
        private SharedDXResourceWrapper<InputLayout> _inputLayoutWrapper = null!;
        private SharedDXResourceWrapper<VertexShader> _instancedVertexShaderWrapper = null!;
        private SharedDXResourceWrapper<InputLayout> _instancedInputLayoutWrapper = null!;

        /// <summary>
        /// Light view-projection from SetShadowDepthParameters, multiplied with each non-identity
        /// world matrix in ApplyMaterial.
        /// </summary>
        private Matrix _lightViewProjection;

        /// <summary>
        /// True while the buffer holds the identity-world constants, so further identity-world
        /// objects skip the upload; cleared at frame start and after any non-identity object.
        /// </summary>
        private bool _wasWorldLightViewProjectionUpdated;
        private RenderingContext? _renderingContext = null!;


        public VarianceShadowDepthEffect() : base(EffectName)
        {
        }


        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized)
            {
                return;
            }

            LoadShader();
        }

        /// <summary>
        /// Goes straight to LoadShader without the IsInitialized check, so parentDXDevice must
        /// already be set.
        /// </summary>
        public override void PreloadShaders()
        {
            LoadShader();
        }


        /// <summary>
        /// Only the non-instanced vertex shader and the pixel shader are loaded here; the instanced
        /// input elements are prepared so ApplyMaterial can load the instanced shader later.
        /// </summary>
        private void LoadShader()
        {
            _vertexShaderInputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate);
            // The second argument is the byte offset. Per-vertex data is position at 0, normal at
            // 12 and texcoord at 24, 32 bytes per vertex. Per-instance data is four float4 WORLD
            // rows with indices 0 to 3 at offsets 0, 16, 32 and 48, forming one matrix, then COLOR
            // at 64, 80 bytes per instance.
            _instancedVertexShaderInputElements = new[]
            {
                InputElementFactory.CreateInputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0, InputClassification.PerVertexData, 0),
                InputElementFactory.CreateInputElement("NORMAL", 12, Format.R32G32B32_Float, 0, 0, InputClassification.PerVertexData, 0),
                InputElementFactory.CreateInputElement("TEXCOORD", 24, Format.R32G32_Float, 0, 0, InputClassification.PerVertexData, 0),

                // instancing data
                InputElementFactory.CreateInputElement("WORLD", 0, Format.R32G32B32A32_Float, 0, 1, InputClassification.PerInstanceData, 1),
                InputElementFactory.CreateInputElement("WORLD", 16, Format.R32G32B32A32_Float, 1, 1, InputClassification.PerInstanceData, 1),
                InputElementFactory.CreateInputElement("WORLD", 32, Format.R32G32B32A32_Float, 2, 1, InputClassification.PerInstanceData, 1),
                InputElementFactory.CreateInputElement("WORLD", 48, Format.R32G32B32A32_Float, 3, 1, InputClassification.PerInstanceData, 1),
                InputElementFactory.CreateInputElement("COLOR", 64, Format.R32G32B32A32_Float, 0, 1, InputClassification.PerInstanceData, 1),
            };


            CreatePerObjectConstantBuffer();
            LoadShaders();
        }


        private void CreatePerObjectConstantBuffer()
        {
            _perObjectConstants = default;
            // Registered in disposables and also released explicitly in Dispose.
            _perObjectConstantsBuffer = parentDXDevice.CreateConstantBuffer(PerObjectConstants.SizeInBytes, nameof(VarianceShadowDepthEffect) + "_perObjectConstantsBuffer");
            disposables.Add(_perObjectConstantsBuffer);
        }


        /// <summary>
        /// Each wrapper is fetched once and then cached, so repeated calls from ApplyMaterial cost
        /// only null checks. The flag picks which vertex shader is ensured, and the pixel shader is
        /// shared by both paths.
        /// </summary>
        private void LoadShaders(bool forceInstancedShadow = false)
        {
            // Load and cache instanced shader
            if (forceInstancedShadow)
            {
                if (_instancedVertexShaderWrapper is null)
                {
                    // The input layout wrapper comes back through the out parameter together with
                    // its vertex shader, so each shader and its layout are always set as a pair.
                    _instancedVertexShaderWrapper = parentDXDevice.EffectsManager.GetVertexShader(_defaultShaderFolder + "VarianceShadowDepth_InstancedEffect.vs", _instancedVertexShaderInputElements, out _instancedInputLayoutWrapper, true);
                }
            }
            else
            {
                // Load and cache shader and input layout
                if (_vertexShaderWrapper is null)
                {
                    _vertexShaderWrapper = parentDXDevice.EffectsManager.GetVertexShader(_defaultShaderFolder + EffectName + ".vs", _vertexShaderInputElements, out _inputLayoutWrapper, true);
                }
            }

            if (_pixelShaderWrapper is null)
            {
                _pixelShaderWrapper = parentDXDevice.EffectsManager.GetPixelShader(_defaultShaderFolder + EffectName + ".ps", true);
            }
        }

        /// <summary>
        /// Width and height are both shadowMapSize with no multisampling. The render target view
        /// lets the depth pass draw into the texture, and the shader resource view over the same
        /// texture lets later passes sample it.
        /// </summary>
        internal static void CreateShadowRenderTarget(DXDevice parentDXDevice, int shadowMapSize, Format textureFormat, string debugName, out Texture2D ShadowMap, out Texture2DDescription ShadowMapTextureDescription, out RenderTargetView ShadowMapRenderTargetView, out ShaderResourceView ShadowMapShaderResourceView)
        {
            ShadowMapTextureDescription = parentDXDevice.CreateTexture2DDescription(shadowMapSize, shadowMapSize, DXDevice.NoMultisamplingSampleDescription, true, false, false, true, textureFormat);
            ShadowMap = parentDXDevice.CreateTexture2D(ShadowMapTextureDescription);

            ShadowMapRenderTargetView = new RenderTargetView(parentDXDevice.Device, ShadowMap);

            var shaderResourceViewDescription = new ShaderResourceViewDescription()
            {
                Format = textureFormat, // same format as in texture
                Dimension = ShaderResourceViewDimension.Texture2D,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource() { MipLevels = 1, MostDetailedMip = 0 }
            };

            // The Resource getter yields its own reference to the texture, which is disposed after
            // the view is created; ShadowMap still holds the texture.
            using var resource = ShadowMapRenderTargetView.Resource;
            ShadowMapShaderResourceView = new ShaderResourceView(parentDXDevice.Device, resource, shaderResourceViewDescription);

            // Debug names are only set on a debug device, with suffixes that tell apart the
            // texture and its two views.
            if (parentDXDevice.IsDebugDevice)
            {
                ShadowMap.DebugName = debugName + "_Buffer";
                ShadowMapRenderTargetView.DebugName = debugName + "_RenderTargetView";
                ShadowMapShaderResourceView.DebugName = debugName + "_ShaderView";
            }
        }


        /// <summary>
        /// Must run before the objects are drawn. The light position goes straight into the
        /// constants, while the view-projection is kept separately because each object's world
        /// matrix is multiplied into it.
        /// </summary>
        public void SetShadowDepthParameters(ShadowLightData shadowLightData)
        {
            _lightViewProjection = shadowLightData.LightViewProjection;
            _perObjectConstants.LightPosition = shadowLightData.LightPosition;
        }


        /// <summary>
        /// Clears the identity flag so the first identity-world object of each frame uploads again,
        /// because the light matrix may have changed since the last frame.
        /// </summary>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            _renderingContext = renderingContext;
            _wasWorldLightViewProjectionUpdated = false;
        }


        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            var updateConstantBuffer = false;

            // The identity world gives World * LightVP = LightVP, so the light matrix is used
            // unchanged. For objects in the order identity, identity, other, identity, the uploads
            // happen for the 1st, 3rd and 4th; the 4th uploads because the 3rd cleared the flag.
            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                if (!_wasWorldLightViewProjectionUpdated)
                {
                    _perObjectConstants.WorldLightViewProjection = _lightViewProjection;
                    _perObjectConstants.World = Matrix.Identity;

                    _wasWorldLightViewProjectionUpdated = true;
                    updateConstantBuffer = true;
                }
            }
            else
            {
                _perObjectConstants.World = renderableGeometry.WorldMatrix;
                // SharpDX matrices use row vectors, so the world transform is applied first and
                // then the light's view-projection.
                _perObjectConstants.WorldLightViewProjection = renderableGeometry.WorldMatrix * _lightViewProjection;

                updateConstantBuffer = true;
                _wasWorldLightViewProjectionUpdated = false;
            }

            if (updateConstantBuffer)
            {
                // Copies the whole 144-byte struct to the GPU buffer, but only when a matrix
                // changed.
                _renderingContext.DeviceContext.UpdateSubresource<PerObjectConstants>(ref _perObjectConstants, _perObjectConstantsBuffer);
            }

            // After the first call for each path, LoadShaders only does null checks; the first
            // instanced primitive triggers loading the instanced shader and its layout.
            var useInstancedShader = renderableGeometry is RenderableInstancedObjectsPrimitive;
            LoadShaders(useInstancedShader);

            // Back-face materials flip the winding. For example, a clockwise front with
            // IsBackFaceMaterial true becomes counter-clockwise, which selects CullClockwise.
            var isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;

            if (renderableGeometry.IsBackFaceMaterial)
            {
                isFrontCounterClockwise = !isFrontCounterClockwise;
            }

            var rasterizerState = isFrontCounterClockwise
                ? parentDXDevice.CommonStates.CullClockwise
                : parentDXDevice.CommonStates.CullCounterClockwise;

            var contextStates = _renderingContext.ContextStatesManager;

            contextStates.BlendState = _renderingContext.CommonStates.Opaque;
            contextStates.SetRasterizerState(rasterizerState, isFrontCounterClockwise);
            contextStates.SetSamplerState(_renderingContext.CommonStates.ClampSampler, 0);
            contextStates.DepthStencilState = _renderingContext.CommonStates.DepthReadWrite;


            // The same buffer is bound at slot 0 of both stages, so the pixel shader can read
            // LightPosition from it.
            contextStates.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, 0, false);
            contextStates.SetPixelShaderConstantBuffer(_perObjectConstantsBuffer, 0, true);
            
            // The vertex shader and input layout are chosen together so the layout matches the
            // shader it was created with.
            contextStates.VertexShader = useInstancedShader ? _instancedVertexShaderWrapper.Resource!       : _vertexShaderWrapper.Resource;
            contextStates.InputLayout =  useInstancedShader ? _instancedInputLayoutWrapper.Resource!      : _inputLayoutWrapper.Resource;

            contextStates.PixelShader = _pixelShaderWrapper.Resource;
        }


        /// <summary>
        /// Only managed disposal releases the buffer and the shader wrappers, and each field is set
        /// to null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);
                DisposeHelper.DisposeAndNullify(ref _vertexShaderWrapper);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderWrapper);
                DisposeHelper.DisposeAndNullify(ref _inputLayoutWrapper);
                DisposeHelper.DisposeAndNullify(ref _instancedVertexShaderWrapper);
                DisposeHelper.DisposeAndNullify(ref _instancedInputLayoutWrapper);
            }

            base.Dispose(disposing);
        }
    }
}
