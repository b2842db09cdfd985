/*
 * Renders objects with an XRayMaterial using one vertex shader and one pixel shader that read a
 * per-frame camera buffer and a per-object buffer. OnApplyPerFrameSettings stores the rendering
 * context and uploads the camera data, and ApplyMaterial, which does nothing before that, uploads
 * the premultiplied color, falloff and world matrices and then sets the shaders, constant buffers,
 * culling, blending and depth state. Shaders are requested lazily through PreloadShaders, which
 * ApplyMaterial calls on every use.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// XRayEffect renders objects with an <see cref="XRayMaterial"/>: the surfaces that are seen from the side (where the normal is
    /// perpendicular to the view direction) are more visible than the surfaces that face the camera; Falloff defines how fast the
    /// visibility changes. The objects are always rendered as transparent.
    /// </summary>
    public class XRayEffect : Effect
    {
        /// <summary>
        /// XRayEffect name
        /// </summary>
        public const string EffectName = "XRayEffect";

        /// <summary>
        /// Combined with the shader file names, this gives names like "XRay.XRay.vs".
        /// </summary>
        private const string ShaderPathPrefix = "XRay.";

        private RenderingContext _renderingContext;

        /// <summary>
        /// Per-frame camera data uses the LightPacker.ShadowCameraData layout, so its buffer size
        /// comes from that struct.
        /// </summary>
        private LightPacker.ShadowCameraData _perFrameCameraData;
        private Buffer _perFrameCameraConstantsBuffer;

        private PerObjectConstants _perObjectConstants;
        private Buffer _perObjectConstantsBuffer;

        private SharedDXResourceWrapper<VertexShader> _vertexShader;
        private SharedDXResourceWrapper<InputLayout> _inputLayout;
        private SharedDXResourceWrapper<PixelShader> _pixelShader;

        /// <summary>
        /// Gets the input elements that are required on the vertex buffer.
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        /// <summary>
        /// Initializes a new instance of the XRayEffect class.
        /// </summary>
        public XRayEffect()
            : base(EffectName)
        {
        }

        /// <inheritdoc />
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Keeps the constant buffers from being created twice.
            if (IsInitialized)
                return;

            _perFrameCameraConstantsBuffer = dxDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "XRayEffect_perFrameCameraConstantsBuffer");
            _perObjectConstantsBuffer = dxDevice.CreateConstantBuffer(PerObjectConstants.SizeInBytes, "XRayEffect_perObjectConstantsBuffer");

            base.OnInitializeResources(dxDevice);
        }

        /// <inheritdoc />
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            _renderingContext = renderingContext;

            _perFrameCameraData.ViewProjection = camera.GetViewProjection();
            _perFrameCameraData.LightPosition = camera.GetCameraPosition(); // camera position
            // The far plane distance is stored in the DepthBias field of that layout.
            _perFrameCameraData.DepthBias = camera.FarPlaneDistance;

            renderingContext.DeviceContext.UpdateSubresource(ref _perFrameCameraData, _perFrameCameraConstantsBuffer);
        }

        /// <inheritdoc />
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // Any material other than XRayMaterial, or a call before per-frame setup, is ignored.
            var xRayMaterial = material as XRayMaterial;
            if (xRayMaterial == null || _renderingContext == null)
                return;

            var contextStatesManager = _renderingContext.ContextStatesManager;
            var commonStates = _renderingContext.CommonStates;

            float alpha = xRayMaterial.Alpha;
            var diffuseColor = xRayMaterial.DiffuseColor;

            // Colors are premultiplied by alpha because the PremultipliedAlphaBlend is used
            _perObjectConstants.DiffuseColor = new Color4(diffuseColor.Red * alpha, diffuseColor.Green * alpha, diffuseColor.Blue * alpha, alpha);
            _perObjectConstants.Falloff = xRayMaterial.Falloff;

            // The identity flag skips reading both matrices; the inverse transpose of the identity
            // is the identity.
            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                _perObjectConstants.World = Matrix.Identity;
                _perObjectConstants.WorldInverseTranspose = Matrix.Identity;
            }
            else
            {
                _perObjectConstants.World = renderableGeometry.WorldMatrix;
                // The inverse transpose is the matrix that transforms normals correctly under
                // non-uniform scaling.
                _perObjectConstants.WorldInverseTranspose = renderableGeometry.WorldInverseTransposeMatrix;
            }

            _renderingContext.DeviceContext.UpdateSubresource(ref _perObjectConstants, _perObjectConstantsBuffer);

            // Creates the shaders on first use; later calls find both fields set and do nothing.
            PreloadShaders();

            contextStatesManager.InputLayout = _inputLayout.Resource;
            contextStatesManager.SetVertexShader(_vertexShader.Resource);
            // Clears any geometry shader still bound from an earlier draw, because this effect
            // uses only the vertex and pixel stages.
            contextStatesManager.SetGeometryShader(null);
            contextStatesManager.SetPixelShader(_pixelShader.Resource);

            // Both stages read camera data from slot 0 and object data from slot 1.
            contextStatesManager.SetVertexShaderConstantBuffer(_perFrameCameraConstantsBuffer, 0);
            contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, 1);
            contextStatesManager.SetPixelShaderConstantBuffer(_perFrameCameraConstantsBuffer, 0);
            contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantsBuffer, 1);

            bool isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;
            // A back-face material swaps the winding, so the other side of the surface counts as
            // front.
            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCounterClockwise = !isFrontCounterClockwise;

            RasterizerState rasterizerState;
            if (xRayMaterial.IsTwoSided)
                rasterizerState = commonStates.CullNone;
            else
                rasterizerState = isFrontCounterClockwise ? commonStates.CullClockwise : commonStates.CullCounterClockwise;

            contextStatesManager.SetRasterizerState(rasterizerState, isFrontCounterClockwise);

            // Blending is always premultiplied alpha, which the color premultiplication above
            // depends on.
            contextStatesManager.BlendState = commonStates.PremultipliedAlphaBlend;

            // Maps the two flags to four states: read and write, read only, write only, or no
            // depth test and no writes.
            if (xRayMaterial.ReadZBuffer)
                contextStatesManager.DepthStencilState = xRayMaterial.WriteZBuffer ? commonStates.DepthReadWrite : commonStates.DepthRead;
            else
                contextStatesManager.DepthStencilState = xRayMaterial.WriteZBuffer ? commonStates.DepthWrite : commonStates.DepthNone;
        }

        /// <inheritdoc />
        public override void PreloadShaders()
        {
            // The input layout is created together with the vertex shader from the position and
            // normal elements required by RequiredInputLayoutType.
            if (_vertexShader == null)
                _vertexShader = parentDXDevice.EffectsManager.GetVertexShader(ShaderPathPrefix + "XRay.vs", InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal), out _inputLayout);

            if (_pixelShader == null)
                _pixelShader = parentDXDevice.EffectsManager.GetPixelShader(ShaderPathPrefix + "XRay.ps");
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Releases the shaders, the input layout and both constant buffers; the null context
            // makes later ApplyMaterial calls return early.
            if (disposing)
            {
                DisposeHelper.DisposeAndNullify(ref _vertexShader);
                DisposeHelper.DisposeAndNullify(ref _inputLayout);
                DisposeHelper.DisposeAndNullify(ref _pixelShader);

                DisposeHelper.DisposeAndNullify(ref _perFrameCameraConstantsBuffer);
                DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);

                _renderingContext = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// 148 bytes of data (two matrices, a color and the falloff) padded to 160, a multiple of
        /// 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
        private struct PerObjectConstants
        {
            public const int SizeInBytes = 160;

            [FieldOffset(0)] public Matrix World;
            [FieldOffset(64)] public Matrix WorldInverseTranspose;
            [FieldOffset(128)] public Color4 DiffuseColor;
            [FieldOffset(144)] public float Falloff;
        }
    }
}
