using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Elvozo.DirectX.Lights;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// DXEngine effect for rendering 3D objects whose vertices contain color.
    /// </summary>
    public class VertexColorEffect : Effect
    {
        /// <summary>
        /// EffectName
        /// </summary>
        public const string EffectName = "VertexColorEffect";

        /// <summary>
        /// Per frame camera data
        /// </summary>
        private LightPacker.ShadowCameraData _perFrameBuffer;

        /// <summary>
        /// _perFrameConstantsBuffer
        /// </summary>
        private SharpDX.Direct3D11.Buffer _perFrameConstantsBuffer;

        /// <summary>
        /// Per frame directional lights data
        /// </summary>
        private LightPacker.SceneLightingData _parallelDirectionalLightsBuffer;

        /// <summary>
        /// _parallelDirectionalLightsConstantsBuffer
        /// </summary>
        private SharpDX.Direct3D11.Buffer _parallelDirectionalLightsConstantsBuffer;
        
        /// <summary>
        /// Per frame lights data
        /// </summary>
        private LightPacker.LightsConstantBuffer _perFrameLightsBuffer;

        /// <summary>
        /// _perFrameLightsConstantBuffer
        /// </summary>        
        private SharpDX.Direct3D11.Buffer _perFrameLightsConstantBuffer;

        private byte[] _perFrameLightsBufferBytes;

        /// <summary>
        /// Per object data
        /// </summary>
        private VertexColorConstants _perObjectBuffer;

        /// <summary>
        /// _perObjectConstantsBuffer
        /// </summary>
        private SharpDX.Direct3D11.Buffer _perObjectConstantsBuffer;

        /// <summary>
        /// Input layout for position, normal and color.
        /// </summary>
        private InputElement[] _positionNormalVertexColorInputs;

        /// <summary>
        /// _myLastWorldMatrix
        /// </summary>
        private Matrix _myLastWorldMatrix;

        /// <summary>
        /// _isWorldMatrixIdentity
        /// </summary>
        private bool _isWorldMatrixIdentity;

        /// <summary>
        /// _usePerFrameLightsBuffer
        /// </summary>
        private bool _usePerFrameLightsBuffer;

        /// <summary>
        /// _renderingContext
        /// </summary>
        private RenderingContext _renderingContext;
        
        /// <summary>
        /// _shouldUpdateBuffers
        /// </summary>
        private bool _shouldUpdateBuffers;

        /// <summary>
        /// _contextStatesManager
        /// </summary>
        private ContextStatesManager _contextStatesManager;

        /// <summary>
        /// _vertexColorShader
        /// </summary>
        private SharedDXResourceWrapper<VertexShader> _vertexColorShader;

        /// <summary>
        /// _vertexColor_PerPixelLightingShader
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _vertexColor_PerPixelLightingShader;
        /// <summary>
        /// _vertexColor_PerPixelLightingShaderMultiLights
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _vertexColor_PerPixelLightingShaderMultiLights;

        private SharedDXResourceWrapper<SharpDX.Direct3D11.InputLayout> _inputLayout;

        private const string ShadersNamespace = "VertexColor.";
        
        /// <summary>
        /// Gets the required <see cref="Elvozo.DirectX.InputLayoutType"/> of the 3D model that needs VertexColorEffect to be rendered.
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        /// <summary>
        /// VertexColorEffect constructor.
        /// </summary>
        public VertexColorEffect()
            : base(EffectName)
        {
        }

        /// <summary>
        /// OnInitializeResources
        /// </summary>
        /// <param name="dxDevice">dxDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Initialization runs once; later calls keep the existing device and buffers.
            if (this.IsInitialized)
                return;

            // parentDXDevice must be set before CreateInputElementsAndStateBlock, because the
            // constant buffers are created on it.
            this.parentDXDevice = dxDevice;

            CreateInputElementsAndStateBlock();

            base.OnInitializeResources(dxDevice);
        }

        /// <summary>
        /// CreateInputElementsAndStateBlock
        /// </summary>
        private void CreateInputElementsAndStateBlock()
        {
            // Slot 0 holds the position at byte 0 and the normal at byte 12, right after the three
            // position floats. The color comes from a separate vertex buffer bound to slot 1, so
            // its offset starts at 0 again.
            _positionNormalVertexColorInputs = new[] { new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0),      // Position (Vector3)
                                                       new InputElement("NORMAL",   0, Format.R32G32B32_Float, 12, 0),     // Normal (Vector3)
                                                       new InputElement("COLOR",    0, Format.R32G32B32A32_Float, 0, 1)    // Vertex color (Color4) that is defined in the second vertex buffer
                                                     };

            // Constant buffers are created once here; ApplyMaterial only updates and binds them.
            CreateConstantBuffers();
        }

        /// <summary>
        /// CreateShaders
        /// </summary>
        private void CreateShaders()
        {
            // Created on first use and then reused. This also fills _inputLayout, which
            // ApplyMaterial binds together with this shader. It needs
            // _positionNormalVertexColorInputs from initialization.
            if (_vertexColorShader == null)
                _vertexColorShader = parentDXDevice.EffectsManager.GetVertexShader("VertexColor.VertexColor_PerPixel.vs", _positionNormalVertexColorInputs, out _inputLayout, true);
        }

        /// <summary>
        /// GetPixelShader
        /// </summary>
        /// <param name="isMultiLights">isMultiLights</param>
        /// <returns>PixelShader</returns>
        private PixelShader GetPixelShader(bool isMultiLights)
        {
            PixelShader returnPixelShader;

            // Each pixel shader variant is loaded on first request and then cached in its own
            // field.
            if (isMultiLights)
            {
                if (_vertexColor_PerPixelLightingShaderMultiLights == null)
                    _vertexColor_PerPixelLightingShaderMultiLights = parentDXDevice.EffectsManager.GetPixelShader("VertexColor.VertexColor_PerPixel_MultiLights.ps", true);

                returnPixelShader = _vertexColor_PerPixelLightingShaderMultiLights.Resource;
            }
            else
            {
                if (_vertexColor_PerPixelLightingShader == null)
                    _vertexColor_PerPixelLightingShader = parentDXDevice.EffectsManager.GetPixelShader("VertexColor.VertexColor_PerPixel_DirectionalLights.ps", true);

                returnPixelShader = _vertexColor_PerPixelLightingShader.Resource;
            }

            return returnPixelShader;
        }

        /// <summary>
        /// Create per frame and per object constant buffers.
        /// </summary>        
        private void CreateConstantBuffers()
        {
            // Direct3D 11 requires constant buffer sizes to be multiples of 16 bytes; 80, 160,
            // 1328 and VertexColorConstants.StructSize (160) all are.
            _perFrameBuffer = new LightPacker.ShadowCameraData();
            _perFrameConstantsBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "VertexColor_perFrameCameraConstantsBuffer");

            _parallelDirectionalLightsBuffer = new LightPacker.SceneLightingData();
            _parallelDirectionalLightsConstantsBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.SceneLightingData.SizeInBytes, "VertexColor_perFrameDirectionalLightsConstantsBuffer");

            _perFrameLightsBuffer = new LightPacker.LightsConstantBuffer();
            // Room for 16 lights is allocated up front.
            _perFrameLightsBuffer.Lights = new LightPacker.LightData[LightPacker.MaxLights];

            _perFrameLightsConstantBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.LightsConstantBuffer.SizeInBytes, "VertexColor_PerFrameLightsConstantBuffer");

            _perObjectBuffer = new VertexColorConstants();
            _perObjectConstantsBuffer = parentDXDevice.CreateConstantBuffer(VertexColorConstants.StructSize, "VertexColor_perObjectConstantsBuffer");
        }

        /// <summary>
        /// Sets the camera constant buffer and the lights constant buffer: up to 3 directional lights are packed into the
        /// directional lights buffer; when there are more lights (or point and spot lights), all lights are packed into the lights buffer
        /// and the multi-lights pixel shader is used.
        /// </summary>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            _renderingContext = renderingContext;
            _contextStatesManager = renderingContext.ContextStatesManager;

            DeviceContext d3dDeviceContext = renderingContext.DeviceContext;

            _perFrameBuffer.ViewProjection = camera.GetViewProjection();
            _perFrameBuffer.LightPosition = camera.GetCameraPosition();
            _perFrameBuffer.DepthBias = camera.FarPlaneDistance;

            d3dDeviceContext.UpdateSubresource(ref _perFrameBuffer, _perFrameConstantsBuffer);

            _usePerFrameLightsBuffer = LightPacker.ExceedsSimpleLighting(lights, renderingContext.DXScene);

            if (_usePerFrameLightsBuffer)
            {
                LightPacker.PackLightBuffer(lights, ref _perFrameLightsBuffer);

                CommonUtils.UpdateConstantBuffer(d3dDeviceContext, _perFrameLightsBuffer, ref _perFrameLightsBufferBytes, _perFrameLightsConstantBuffer);
            }
            else
            {
                LightPacker.PackLightingData(lights, ref _parallelDirectionalLightsBuffer);
                d3dDeviceContext.UpdateSubresource(ref _parallelDirectionalLightsBuffer, _parallelDirectionalLightsConstantsBuffer);
            }
        }

        /// <summary>
        /// ApplyMaterial method applies the specified material and initializes the effect for rendering the material in the next rendering pass.
        /// </summary>
        /// <param name="material">The material to apply.</param>
        /// <param name="renderableGeometry">RenderableGeometry that contains other information that are required for rendering the renderableGeometry</param>
        /// <exception cref="SharpDX.SharpDXException">
        /// SharpDXException can be thrown when rendering device is not initialized.
        /// </exception>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // Reset for every object. It becomes true only when a per-object value below actually
            // changes, so unchanged objects skip the upload and the rebinding.
            _shouldUpdateBuffers = false;

            // _renderingContext comes from the per-frame settings, which must be applied before
            // any material.
            if (_renderingContext == null)
                throw new DXEngineException("ApplyMaterial called without calling ApplyPerFrameSettings. This is usually caused by not registering the effect to EffectsManager.");

            DeviceContext d3dDeviceContext = _renderingContext.DeviceContext;

            // Update per object data
            if (material is Elvozo.DirectX.Materials.ISpecularMaterial && ((Elvozo.DirectX.Materials.ISpecularMaterial)material).HasSpecularColor)
            {
                var specularMaterial = (Elvozo.DirectX.Materials.ISpecularMaterial)material;

                byte specularUsage = 1;
                // Specular power is clamped to at least 1; for example, 0.3 becomes 1.
                float specularPower = specularMaterial.SpecularPower < 1 ? 1 : specularMaterial.SpecularPower;
                // The power is stored in W: a red, green, blue of (1, 0.5, 0) with power 64 gives
                // (1, 0.5, 0, 64).
                var specularColor = new SharpDX.Vector4(specularMaterial.SpecularColor.Red, specularMaterial.SpecularColor.Green, specularMaterial.SpecularColor.Blue, specularPower);

                // Values are compared before writing, so an object with the same specular values
                // as the previous one does not force a buffer upload.
                if (_perObjectBuffer.SpecularFlag != specularUsage ||
                    _perObjectBuffer.SpecularColor != specularColor)
                {
                    _perObjectBuffer.SpecularFlag = specularUsage;
                    _perObjectBuffer.SpecularColor = specularColor;
                    _shouldUpdateBuffers = true;
                }
            }
            else
            {
                // Without specular, the stored values are set to flag 0 and _noSpecularColor, so
                // the comparisons for the next object stay consistent.
                if (_perObjectBuffer.SpecularFlag != 0 || _perObjectBuffer.SpecularColor != _noSpecularColor)
                {
                    _perObjectBuffer.SpecularFlag = 0;
                    _perObjectBuffer.SpecularColor = _noSpecularColor;
                    _shouldUpdateBuffers = true;
                }
            }

            var twoSidedMaterial = material as Elvozo.DirectX.Materials.ITwoSidedMaterial;
            bool isMaterialTwoSided = twoSidedMaterial != null && twoSidedMaterial.IsTwoSided;
            
            byte twoSidedFlag = isMaterialTwoSided ? (byte)1 : (byte)0;
            if (_perObjectBuffer.TwoSidedFlag != twoSidedFlag)
            {
                _perObjectBuffer.TwoSidedFlag = twoSidedFlag;
                _shouldUpdateBuffers = true;
            }
            
            // BackFaceSign is -1 only for a back-face material that is not two-sided; a two-sided
            // material always gets 1.
            float backFaceSign = renderableGeometry.IsBackFaceMaterial && !isMaterialTwoSided ? -1 : 1;
            if (_perObjectBuffer.BackFaceSign != backFaceSign)
            {
                _perObjectBuffer.BackFaceSign = backFaceSign;
                _shouldUpdateBuffers = true;
            }

            // The identity matrices are written only when entering the identity state; while
            // _isWorldMatrixIdentity stays true, nothing is copied.
            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                if (!_isWorldMatrixIdentity)
                {
                    _perObjectBuffer.WorldMatrix = Matrix.Identity;
                    _perObjectBuffer.WorldInverseTransposeMatrix = Matrix.Identity;
                    _isWorldMatrixIdentity = true;
                    _shouldUpdateBuffers = true;
                }
            }
            else
            {
                // Leaving the identity state always copies both matrices, even when the new world
                // matrix compares equal to the stored one.
                if (!CommonUtils.CompareMatricesFast(ref _perObjectBuffer.WorldMatrix, ref renderableGeometry.WorldMatrix) || _isWorldMatrixIdentity)
                {
                    _perObjectBuffer.WorldMatrix = renderableGeometry.WorldMatrix;
                    _perObjectBuffer.WorldInverseTransposeMatrix = renderableGeometry.WorldInverseTransposeMatrix;
                    _shouldUpdateBuffers = true;
                }

                _isWorldMatrixIdentity = false;
            }

            // Blend state is set for every object, transparent or not, so the blending of the
            // previous object never carries over.
            var transparentMaterial = material as Elvozo.DirectX.Materials.ITransparentMaterial;
            if (transparentMaterial != null && transparentMaterial.HasTransparency)
            {
                _contextStatesManager.BlendState = _renderingContext.CommonStates.NonPremultipliedAlphaBlend;
            }
            else
            {
                _contextStatesManager.BlendState = _renderingContext.CommonStates.Opaque;
            }

            bool isFrontCounterClockwiseUsed = renderableGeometry.IsFrontCounterClockwise;

            // A back-face material swaps the front winding, so the cull state below removes the
            // faces that the front material shows.
            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCounterClockwiseUsed = !isFrontCounterClockwiseUsed;


            RasterizerState newRasterizerState;

            // Two-sided materials disable culling. Otherwise the winding opposite to the front one
            // is culled; for example, counter-clockwise fronts cull clockwise triangles.
            if (isMaterialTwoSided)
                newRasterizerState = parentDXDevice.CommonStates.CullNone; // Show front and back polygons
            else 
                newRasterizerState = isFrontCounterClockwiseUsed ? parentDXDevice.CommonStates.CullClockwise : parentDXDevice.CommonStates.CullCounterClockwise; // Show front polygons (ignore the back polygons)

            // Compared by reference so that a state which is already set is not set again.
            if (!ReferenceEquals(_contextStatesManager.RasterizerState, newRasterizerState))
                _contextStatesManager.SetRasterizerState(newRasterizerState, isFrontCounterClockwiseUsed);

            // The upload happens only when a value above changed; the per-object data sits in slot
            // 2 of both shaders.
            if (_shouldUpdateBuffers)
                d3dDeviceContext.UpdateSubresource(ref _perObjectBuffer, _perObjectConstantsBuffer);
            
            CreateShaders();

            // The pixel shader variant and lightsBuffer below are both chosen by
            // _usePerFrameLightsBuffer, so a change of lights buffer always comes with a change of
            // shader.
            PixelShader newPixelShader = GetPixelShader(_usePerFrameLightsBuffer);

            _contextStatesManager.InputLayout = _inputLayout.Resource;

            // SetVertexShader reports whether the shader actually changed. The bindings below are
            // redone only then, or when the per-object data changed.
            bool wasVertexShaderChanged = _contextStatesManager.SetVertexShader(_vertexColorShader.Resource);

            var lightsBuffer = _usePerFrameLightsBuffer ? _perFrameLightsConstantBuffer : _parallelDirectionalLightsConstantsBuffer;

            if (wasVertexShaderChanged)
                _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameConstantsBuffer, 0, false); // slot 0

            if (_shouldUpdateBuffers || wasVertexShaderChanged)
                _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, 2, true); // slot 2


            bool wasPixelShaderChanged = _contextStatesManager.SetPixelShader(newPixelShader);

            // Slots 0 and 1 are rebound only with a new pixel shader. This is enough for the
            // lights buffer because switching it also switches the shader.
            if (wasPixelShaderChanged)
            {
                _contextStatesManager.SetPixelShaderConstantBuffer(_perFrameConstantsBuffer, 0, false); // slot 0
                _contextStatesManager.SetPixelShaderConstantBuffer(lightsBuffer,             1, false); // slot 1
            }

            if (_shouldUpdateBuffers || wasPixelShaderChanged)
                _contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantsBuffer, 2, true); // slot 2
            

            // https://msdn.microsoft.com/en-us/library/windows/desktop/ff476881(v=vs.85).aspx
            var vertexColorsMaterial = material as Elvozo.DirectX.Materials.IVertexColorMaterial;

            // Vertex colors go to vertex buffer slot 1, matching the COLOR input element; other
            // materials do not touch slot 1.
            if (vertexColorsMaterial != null)
            {
                // Set vertex colors buffer in slot 1
                _contextStatesManager.SetVertexBuffer(1, vertexColorsMaterial.VertexColorsVertexBufferBinding.Buffer, vertexColorsMaterial.VertexColorsVertexBufferBinding.Stride, vertexColorsMaterial.VertexColorsVertexBufferBinding.Offset);
            }
        }

        /// <summary>
        /// PreloadShader method preloads the required shader files for the specific material.
        /// <para>
        /// As a side effect all the required shaders are preloaded to shader manager and will not be loaded again after rendering starts.
        /// </para>
        /// </summary>
        public override void PreloadShaders()
        {
            // Loads the vertex shader and both pixel shader variants, so no shader has to be
            // loaded when the lighting mode switches during rendering.
            CreateShaders();
            GetPixelShader(true); // multi lights
            GetPixelShader(false);  // directional lights
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">Pass True to dispose all managed resources (pass False when this method is called from Finalizer method).</param>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            // The finally block ensures base.Dispose runs even if releasing a buffer throws.
            try
            {
                if (disposing)
                {
                    DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _parallelDirectionalLightsConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _perFrameLightsConstantBuffer);
                    DisposeHelper.DisposeAndNullify(ref _perFrameConstantsBuffer);

                    // The shader wrappers and the input layout are released after the constant
                    // buffers, and each field is set to null.
                    DisposeDx();

                    // Only the references are dropped here; this effect does not dispose the
                    // context or the states manager.
                    _contextStatesManager = null;
                    _renderingContext = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// DisposeDx
        /// </summary>
        private void DisposeDx()
        {
            DisposeHelper.DisposeAndNullify(ref _vertexColorShader);
            DisposeHelper.DisposeAndNullify(ref _vertexColor_PerPixelLightingShader);
            DisposeHelper.DisposeAndNullify(ref _vertexColor_PerPixelLightingShaderMultiLights);
            DisposeHelper.DisposeAndNullify(ref _inputLayout);
        }

        /// <summary>
        /// NoSpecularColor
        /// </summary>
        private static readonly Vector4 _noSpecularColor = new Vector4(0.0f, 0.0f, 0.0f, 1.0f);

        /// <summary>
        /// VertexColorConstants
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = VertexColorConstants.StructSize)]
        private struct VertexColorConstants
        {
            /// <summary>
            /// Use Specular (1 means use specular material properties; 0 - ignore them)
            /// </summary>
            [FieldOffset(0)]
            public byte SpecularFlag;

            /// <summary>
            /// TwoSidedFlag
            /// </summary>
            [FieldOffset(4)]
            public byte TwoSidedFlag;

            /// <summary>
            /// BackFaceSign - -1: material on back polygons; 1: otherwise
            /// </summary>
            [FieldOffset(8)]
            public float BackFaceSign; // bool would be better (1 byte), but then we would need to take care of CBuffer byte alignment, which is too tedious

            /// <summary>
            /// Offsets follow HLSL constant buffer packing. The two flags and BackFaceSign share
            /// the first 16-byte register. A Vector4 may not cross a 16-byte boundary, so
            /// SpecularColor starts at 16. The matrices start at 32 and 96, giving 32 + 2 * 64 =
            /// 160 bytes.
            /// </summary>
            [FieldOffset(16)]
            /// <summary>
            /// SpecularMaterialProperties.Color is ColorRgba (4 floats); SpecularMaterialProperties.Power's float is stored in the Alpha component
            /// </summary>
            public Vector4 SpecularColor;

            /// <summary>
            /// WorldMatrix - set to Matrix.Identity if geometry has object matrix identity
            /// </summary>
            [FieldOffset(32)]
            public Matrix WorldMatrix;
            /// <summary>
            /// WorldInverseTransposeMatrix - set to Matrix.Identity if geometry has object matrix identity
            /// </summary>
            [FieldOffset(96)]
            public Matrix WorldInverseTransposeMatrix;

            /// <summary>
            /// StructSize
            /// </summary>
            public const int StructSize = 160; // 16 + 16 + 2 * 64
        }
    }
}
