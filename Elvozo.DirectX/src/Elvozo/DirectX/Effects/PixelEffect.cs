/*
 * Draws each vertex position of a mesh as a pixel. Per frame it uploads camera and viewport
 * constants; per object, ApplyMaterial fills a second constant buffer and chooses shader variants
 * from the IPixelMaterial and the optional vertex color, vertex size, diffuse texture,
 * transparency and depth interfaces on the same material. Optional per-vertex colors and sizes
 * arrive as extra vertex buffers, and which of them are present forms a two-bit index that selects
 * one of four vertex shader and input layout pairs. Shaders are requested from the device's
 * EffectsManager on first use, or all together in PreloadShaders. OnApplyPerFrameSettings must run
 * before ApplyMaterial, which otherwise returns without binding anything.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// PixelEffect renders each position of a mesh as a pixel (a square or a circle) with the settings from an <see cref="IPixelMaterial"/> (PixelMaterial).
    /// The geometry shader expands each position into a quad with the size in screen pixels or in world units (IsWorldSize).
    /// Colors and sizes of individual pixels are read from additional vertex buffers (IVertexColorMaterial and IVertexScalesMaterial) in slots 1 and 2.
    /// </summary>
    public class PixelEffect : Effect
    {
        /// <summary>
        /// PixelEffect name
        /// </summary>
        public const string EffectName = "PixelEffect";

        /// <summary>
        /// Prepended to every shader name, so the vertex shader for index 0 is requested as
        /// "PixelShader.PixelShader.vs".
        /// </summary>
        private const string ShaderPathPrefix = "PixelShader.";

        /// <summary>
        /// Vertex buffer slots for the extra streams; slot 0 holds the mesh positions, and
        /// GetInputElements must use the same slot numbers that ApplyMaterial binds.
        /// </summary>
        private const int ColorsSlot = 1;
        private const int SizesSlot = 2;

        /// <summary>
        /// Set in OnApplyPerFrameSettings and cleared in Dispose; ApplyMaterial does nothing while
        /// it is null.
        /// </summary>
        private RenderingContext _renderingContext;

        private PerFrameConstants _perFrameConstants;
        private Buffer _perFrameConstantsBuffer;

        private PerObjectConstants _perObjectConstants;
        private Buffer _perObjectConstantsBuffer;

        // Vertex shaders and input layouts for: position only, position + color, position + size, position + color + size
        private readonly SharedDXResourceWrapper<VertexShader>[] _vertexShaders = new SharedDXResourceWrapper<VertexShader>[4];
        private readonly SharedDXResourceWrapper<InputLayout>[] _inputLayouts = new SharedDXResourceWrapper<InputLayout>[4];
        private static readonly string[] VertexShaderNames = { "PixelShader.vs", "PixelShader_Color.vs", "PixelShader_Size.vs", "PixelShader_ColorSize.vs" };

        /// <summary>
        /// Two geometry shader variants, picked by IsWorldSize.
        /// </summary>
        private SharedDXResourceWrapper<GeometryShader> _geometryShader;
        private SharedDXResourceWrapper<GeometryShader> _geometryShaderWorldSize;

        /// <summary>
        /// Three pixel shader variants: plain square, circle, and textured.
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _pixelShader;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderCircle;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderTexture;

        /// <summary>
        /// Gets the input elements that are required on the vertex buffer.
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position; }
        }

        /// <summary>
        /// Initializes a new instance of the PixelEffect class.
        /// </summary>
        public PixelEffect()
            : base(EffectName)
        {
        }

        /// <inheritdoc />
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Guards against creating the two constant buffers a second time.
            if (IsInitialized)
                return;

            _perFrameConstantsBuffer = dxDevice.CreateConstantBuffer(PerFrameConstants.SizeInBytes, "PixelEffect_perFrameConstantsBuffer");
            _perObjectConstantsBuffer = dxDevice.CreateConstantBuffer(PerObjectConstants.SizeInBytes, "PixelEffect_perObjectConstantsBuffer");

            base.OnInitializeResources(dxDevice);
        }

        /// <inheritdoc />
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // Kept so that the following ApplyMaterial calls can reach the device context, state
            // manager and common states.
            _renderingContext = renderingContext;

            var viewport = renderingContext.CurrentViewport;

            _perFrameConstants.ViewProjection = camera.GetViewProjection();
            _perFrameConstants.CameraPosition = camera.GetCameraPosition();
            _perFrameConstants.ViewportSize = new Vector2(viewport.Width, viewport.Height);
            _perFrameConstants.SupersamplingFactor = renderingContext.CurrentSupersamplingFactor;

            // Copies the struct into the GPU buffer; it is bound only to geometry shader slot 0 in
            // ApplyMaterial.
            renderingContext.DeviceContext.UpdateSubresource(ref _perFrameConstants, _perFrameConstantsBuffer);
        }

        /// <inheritdoc />
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            var pixelMaterial = material as IPixelMaterial;
            // A material without IPixelMaterial, or a call before any per-frame setup, leaves the
            // pipeline state unchanged.
            if (pixelMaterial == null || _renderingContext == null)
                return;

            var contextStatesManager = _renderingContext.ContextStatesManager;
            var commonStates = _renderingContext.CommonStates;

            // Vertex colors and vertex sizes are bound to additional vertex buffer slots
            int vertexShaderIndex = 0;

            var vertexColorMaterial = material as IVertexColorMaterial;
            // A material may implement IVertexColorMaterial without supplying a buffer; then the
            // per-object PixelColor is used and bit 1 stays clear.
            if (vertexColorMaterial != null && vertexColorMaterial.VertexColorsVertexBufferBinding.Buffer != null)
            {
                var binding = vertexColorMaterial.VertexColorsVertexBufferBinding;
                contextStatesManager.SetVertexBuffer(ColorsSlot, binding.Buffer, binding.Stride, binding.Offset);
                // Example: colors and sizes both present give 1 | 2 = 3, which selects
                // "PixelShader_ColorSize.vs" and the layout with COLOR and PSIZE.
                vertexShaderIndex |= 1;
            }

            var vertexScalesMaterial = material as IVertexScalesMaterial;
            if (vertexScalesMaterial != null && vertexScalesMaterial.VertexScalesVertexBufferBinding.Buffer != null)
            {
                var binding = vertexScalesMaterial.VertexScalesVertexBufferBinding;
                contextStatesManager.SetVertexBuffer(SizesSlot, binding.Buffer, binding.Stride, binding.Offset);
                vertexShaderIndex |= 2;
            }

            ShaderResourceView texture = null;
            // Used when the material supplies a texture but no sampler states.
            SamplerState samplerState = commonStates.WrapSampler;
            BlendState textureBlendState = null;

            var diffuseTextureMaterial = material as IDiffuseTextureMaterial;
            if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures.Length > 0)
            {
                // Only the first texture and the first sampler state are used.
                texture = diffuseTextureMaterial.DiffuseTextures[0];

                if (diffuseTextureMaterial.SamplerStates != null && diffuseTextureMaterial.SamplerStates.Length > 0)
                    samplerState = diffuseTextureMaterial.SamplerStates[0];

                textureBlendState = diffuseTextureMaterial.TextureBlendState;
                _perObjectConstants.AlphaClipThreshold = diffuseTextureMaterial.AlphaClipThreshold;
                // Texture size comes from the pixel material, not the texture material, and is set
                // only on the textured path.
                _perObjectConstants.TextureSize = new Vector2(pixelMaterial.TextureSize.Width, pixelMaterial.TextureSize.Height);
            }
            else
            {
                // Both values are reset so that a previous textured object does not leave them in
                // the reused struct.
                _perObjectConstants.AlphaClipThreshold = 0;
                _perObjectConstants.TextureSize = Vector2.Zero;
            }

            // An identity flag avoids reading WorldMatrix.
            _perObjectConstants.World = renderableGeometry.IsWorldMatrixIdentity ? Matrix.Identity : renderableGeometry.WorldMatrix;
            _perObjectConstants.PixelColor = pixelMaterial.PixelColor;
            _perObjectConstants.PixelSize = pixelMaterial.PixelSize;

            // The same per-object buffer is then bound to slot 1 of the vertex, geometry and pixel
            // shaders.
            _renderingContext.DeviceContext.UpdateSubresource(ref _perObjectConstants, _perObjectConstantsBuffer);


            // Shaders
            EnsureVertexShader(vertexShaderIndex);

            // The input layout must come from the same index as the vertex shader, because the
            // layout was created for that shader's inputs.
            contextStatesManager.InputLayout = _inputLayouts[vertexShaderIndex].Resource;
            contextStatesManager.SetVertexShader(_vertexShaders[vertexShaderIndex].Resource);

            GeometryShader geometryShader;
            if (pixelMaterial.IsWorldSize)
                geometryShader = GetGeometryShader(ref _geometryShaderWorldSize, "PixelShader_WorldSize.gs");
            else
                geometryShader = GetGeometryShader(ref _geometryShader, "PixelShader.gs");

            contextStatesManager.SetGeometryShader(geometryShader);

            PixelShader pixelShader;
            // A texture takes precedence over IsCircularPixel, so a textured circular material
            // uses the texture shader.
            if (texture != null)
                pixelShader = GetPixelShader(ref _pixelShaderTexture, "PixelShader_Texture.ps");
            else if (pixelMaterial.IsCircularPixel)
                pixelShader = GetPixelShader(ref _pixelShaderCircle, "PixelShader_Circle.ps");
            else
                pixelShader = GetPixelShader(ref _pixelShader, "PixelShader.ps");

            contextStatesManager.SetPixelShader(pixelShader);

            // Slot 0 holds per-frame data and is bound only for the geometry shader; slot 1 holds
            // per-object data for all three stages.
            contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, 1);
            contextStatesManager.SetGeometryShaderConstantBuffer(_perFrameConstantsBuffer, 0);
            contextStatesManager.SetGeometryShaderConstantBuffer(_perObjectConstantsBuffer, 1);
            contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantsBuffer, 1);

            // Without a texture nothing is bound to texture or sampler slot 0 here.
            if (texture != null)
            {
                contextStatesManager.SetPixelShaderResource(texture, 0);
                contextStatesManager.SetSamplerState(samplerState, 0);
            }


            // States
            bool hasTransparency = material is ITransparentMaterial transparentMaterial && transparentMaterial.HasTransparency;

            // Priority: the texture's own blend state, then premultiplied alpha blending for a
            // transparent material, otherwise opaque.
            if (textureBlendState != null)
                contextStatesManager.BlendState = textureBlendState;
            else
                contextStatesManager.BlendState = hasTransparency ? commonStates.PremultipliedAlphaBlend : commonStates.Opaque;

            var zBufferStateMaterial = material as IZBufferStateMaterial;
            // Materials without IZBufferStateMaterial keep the depth state that is already set.
            if (zBufferStateMaterial != null)
                contextStatesManager.DepthStencilState = commonStates.GetDepthStencilState(zBufferStateMaterial.ReadZBuffer, zBufferStateMaterial.WriteZBuffer);

            // No culling is applied; the front-face winding flag is still passed through.
            contextStatesManager.SetRasterizerState(commonStates.CullNone, renderableGeometry.IsFrontCounterClockwise);
        }

        /// <summary>
        /// Builds the input elements for a vertex shader index: position from slot 0, then a float4
        /// COLOR from slot 1 when bit 1 is set and a single float PSIZE from slot 2 when bit 2 is
        /// set; index 2, for example, yields position and PSIZE.
        /// </summary>
        private static InputElement[] GetInputElements(int vertexShaderIndex)
        {
            var inputElements = new List<InputElement>(InputElementFactory.GetInputElementsArray(InputLayoutType.Position));

            if ((vertexShaderIndex & 1) != 0)
                inputElements.Add(InputElementFactory.CreateInputElement("COLOR", 0, Format.R32G32B32A32_Float, 0, ColorsSlot, InputClassification.PerVertexData, 0));

            if ((vertexShaderIndex & 2) != 0)
                inputElements.Add(InputElementFactory.CreateInputElement("PSIZE", 0, Format.R32_Float, 0, SizesSlot, InputClassification.PerVertexData, 0));

            return inputElements.ToArray();
        }

        /// <summary>
        /// Requests the vertex shader for an index only once; the out parameter fills the input
        /// layout of the same index.
        /// </summary>
        private void EnsureVertexShader(int vertexShaderIndex)
        {
            if (_vertexShaders[vertexShaderIndex] == null)
                _vertexShaders[vertexShaderIndex] = parentDXDevice.EffectsManager.GetVertexShader(ShaderPathPrefix + VertexShaderNames[vertexShaderIndex], GetInputElements(vertexShaderIndex), out _inputLayouts[vertexShaderIndex]);
        }

        /// <summary>
        /// Takes the field by ref so the first call stores the requested shader and later calls
        /// return it without a new request.
        /// </summary>
        private GeometryShader GetGeometryShader(ref SharedDXResourceWrapper<GeometryShader> geometryShader, string shaderName)
        {
            if (geometryShader == null)
                geometryShader = parentDXDevice.EffectsManager.GetGeometryShader(ShaderPathPrefix + shaderName);

            return geometryShader.Resource;
        }

        private PixelShader GetPixelShader(ref SharedDXResourceWrapper<PixelShader> pixelShader, string shaderName)
        {
            if (pixelShader == null)
                pixelShader = parentDXDevice.EffectsManager.GetPixelShader(ShaderPathPrefix + shaderName);

            return pixelShader.Resource;
        }

        /// <inheritdoc />
        public override void PreloadShaders()
        {
            // Requests all four vertex shader variants, both geometry shaders and all three pixel
            // shaders, so that no variant is first requested while drawing.
            for (int i = 0; i < _vertexShaders.Length; i++)
                EnsureVertexShader(i);

            GetGeometryShader(ref _geometryShader, "PixelShader.gs");
            GetGeometryShader(ref _geometryShaderWorldSize, "PixelShader_WorldSize.gs");
            GetPixelShader(ref _pixelShader, "PixelShader.ps");
            GetPixelShader(ref _pixelShaderCircle, "PixelShader_Circle.ps");
            GetPixelShader(ref _pixelShaderTexture, "PixelShader_Texture.ps");
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Releases every shader and input layout wrapper and both constant buffers; dropping
            // the rendering context makes later ApplyMaterial calls return early.
            if (disposing)
            {
                for (int i = 0; i < _vertexShaders.Length; i++)
                {
                    DisposeHelper.DisposeAndNullify(ref _vertexShaders[i]);
                    DisposeHelper.DisposeAndNullify(ref _inputLayouts[i]);
                }

                DisposeHelper.DisposeAndNullify(ref _geometryShader);
                DisposeHelper.DisposeAndNullify(ref _geometryShaderWorldSize);
                DisposeHelper.DisposeAndNullify(ref _pixelShader);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderCircle);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderTexture);

                DisposeHelper.DisposeAndNullify(ref _perFrameConstantsBuffer);
                DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);

                _renderingContext = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout matches the shader constant buffer: a 64-byte matrix, the camera position and
        /// supersampling factor sharing one 16-byte row at 64, and the viewport size at 80, padded
        /// to 96 bytes, a multiple of 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
        private struct PerFrameConstants
        {
            public const int SizeInBytes = 96;

            [FieldOffset(0)] public Matrix ViewProjection;
            [FieldOffset(64)] public Vector3 CameraPosition;
            [FieldOffset(76)] public float SupersamplingFactor;
            [FieldOffset(80)] public Vector2 ViewportSize;
        }

        /// <summary>
        /// Fills 96 bytes exactly: world matrix 0–63, color 64–79, then size, alpha clip threshold
        /// and texture size in one row from 80 to 95.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
        private struct PerObjectConstants
        {
            public const int SizeInBytes = 96;

            [FieldOffset(0)] public Matrix World;
            [FieldOffset(64)] public Color4 PixelColor;
            [FieldOffset(80)] public float PixelSize;
            [FieldOffset(84)] public float AlphaClipThreshold;
            [FieldOffset(88)] public Vector2 TextureSize; // size of a textured pixel; (0, 0) when it is sized by PixelSize
        }
    }
}
