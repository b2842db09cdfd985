/*
 * Selects and binds the vertex and pixel shaders, input layout and constant buffers used to draw
 * instanced objects with per-vertex, per-pixel, solid color, textured, screen-space-scaled or
 * instance-ID-colored output. ApplyPerFrameSettings must run first in each frame: it initializes
 * resources on demand, stores the rendering context and uploads camera and light data.
 * SetMaterialConstantBuffer then fills the per-object constants from a material and the first
 * primitive, binds texture, sampler and blend state, and records a dirty flag plus identity-matrix
 * and texture flags. ApplyShaders reads those flags to pick shaders, loading each on first use,
 * and rebinds constant buffers only when needed.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Elvozo.DirectX.Materials;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.Direct3D11.Resource;

namespace Elvozo.DirectX.Shaders
{
    /// <summary>
    /// This shader can handle rendering of instanced objects.
    /// This shader can handle simple shading (per-vertex or per-pixel), solid color rendering
    /// and textures with alpha clipping.
    /// </summary>
    public class SuperInstancedShader : SharedDXDeviceResource
    {
        /// <summary>
        /// Prepended to each shader file name passed to EffectsManager, forming the full name of
        /// the embedded bytecode resource.
        /// </summary>
        private const string EmbededShaderFilesPrefix = "SuperShader.bytecode.";
        /// <summary>
        /// Byte size of the screen-space constant buffer; equals
        /// ScreenSpaceScaleConstants.SizeInBytes.
        /// </summary>
        private const int ScreenSpaceScaleDataBufferSize = 16;
        /// <summary>
        /// Length of the Lights array allocated in CreateConstantBuffers before the struct is
        /// handed to LightPacker.PackLightBuffer.
        /// </summary>
        private const int MaxNumberOfLightsInConstantBuffer = 16;

        /// <summary>
        /// Stored by ApplyPerFrameSettings; SetMaterialConstantBuffer throws while it is null,
        /// which enforces the per-frame call order. Cleared on dispose.
        /// </summary>
        private RenderingContext _renderingContext;
        private ContextStatesManager _contextStatesManager;

        private bool _isPerObjectDataChanged;
        /// <summary>
        /// CPU copy of the per-object constants. It persists between calls so
        /// SetMaterialConstantBuffer can compare new values with the last uploaded ones and skip
        /// unchanged uploads.
        /// </summary>
        private ObjectConstants _perObjectConstantBufferData;
        private Buffer _perObjectConstantBuffer;

        private LightPacker.LightsConstantBuffer _perFrameLightsConstantBufferData;
        private Buffer _perFrameLightsConstantBuffer;
        /// <summary>
        /// Byte array passed by ref to CommonUtils.UpdateConstantBuffer with the light data; as a
        /// field, the same array reference persists between frames.
        /// </summary>
        private byte[] _perFrameLightsConstantBufferBytes;

        private LightPacker.ShadowCameraData _perFrameCameraConstantBufferData;
        /// <summary>
        /// Bound to constant buffer slot 0 of both the vertex and pixel stages in ApplyShaders.
        /// </summary>
        private Buffer _perFrameCameraConstantBuffer;

        /// <summary>
        /// CPU data for slot 3; its GPU buffer is created only when screen-space scaling is first
        /// requested.
        /// </summary>
        private ScreenSpaceScaleConstants _screenSpaceScaleDataBufferData;
        private Buffer _screenSpaceScaleDataBuffer;

        /// <summary>
        /// When GetShaders first loads a vertex shader, it passes _inputElementsForMatrixInstance
        /// if the material has a diffuse texture and _inputElements otherwise.
        /// </summary>
        private InputElement[] _inputElements;
        private InputElement[] _inputElementsForMatrixInstance;

        /// <summary>
        /// Set by SetMaterialConstantBuffer and read by ApplyShaders to choose the vertex shader
        /// index, carrying material state from one call to the next.
        /// </summary>
        private bool _isIdentityMatrix;
        private bool _hasDiffuseTexture;

        /// <summary>
        /// SuperInstancedShader constructor.
        /// </summary>
        public SuperInstancedShader()
        {
            // Field initializers run before this body, so _vertexShaderDataList already exists and
            // both caches get exactly one slot per shader file.
            _vertexShaders = new SharedDXResourceWrapper<VertexShader>[_vertexShaderDataList.Length];
            _inputLayouts = new SharedDXResourceWrapper<InputLayout>[_vertexShaderDataList.Length];
        }

        /// <summary>
        /// This method is called by DXEngine and must not be called directly.
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Guard so repeated initialization does not rebuild input elements or allocate new
            // constant buffers.
            if (IsInitialized)
                return;

            // Only input descriptions and constant buffers are created here; the shaders
            // themselves load lazily in GetShaders.
            CreateShaders();
        }

        /// <summary>
        /// Per-object constants for slot 2. Offsets follow HLSL constant-buffer packing: each flag
        /// takes a 4-byte slot though only its first byte is written, and SpecularColor starts at
        /// 32 so the 16-byte vector does not straddle a 16-byte register after AlphaClipThreshold
        /// at 16. The total of 128 bytes is a multiple of 16, as Direct3D 11 requires for constant
        /// buffers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
        private struct ObjectConstants // Use LayoutKind.Explicit in order to control the FieldOffset
        {
            [FieldOffset(0)] public float BackFaceSign; // float (4 bytes), values: 1 (FrontMaterial) or -1 (BackMaterial)

            [FieldOffset(4)] public byte HasSpecular; // bool (1 byte), values: 0 (false) or 1 (true)
            [FieldOffset(8)] public byte IsPreMultiplied; // bool (1 byte), values: 0 (false) or 1 (true)
            [FieldOffset(12)] public byte UseInstanceColor; // bool (1 byte), values: 0 (false) or 1 (true)

            [FieldOffset(16)] public float AlphaClipThreshold; // float (4 bytes)

            [FieldOffset(32)] public Vector4 SpecularColor; // Vector4 (specular color RGB (in XYZ) and specular power (in W) -> 16 bytes
            [FieldOffset(48)] public Color4 DiffuseColor; // Color4 (RGBA, each 4 bytes) -> 16 bytes

            [FieldOffset(64)] public Matrix WorldMatrix; // Matrix (4 * 4 * 4) = 64 bytes

            /// <summary>
            /// 64 bytes of scalars and vectors, followed by the 64-byte matrix at offset 64.
            /// </summary>
            public const int SizeInBytes = 128;
        }

        /// <summary>
        /// Slot 3 data. The two private floats only pad the struct to 16 bytes, the minimum
        /// constant buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
        private struct ScreenSpaceScaleConstants // Use LayoutKind.Explicit in order to control the FieldOffset
        {
            [FieldOffset(0)] public float ScaleFactor; // float (4 bytes)
            [FieldOffset(4)] public byte UseScaling; // byte (1 byte)
            [FieldOffset(8)] private float EmptyValue1; // float (4 bytes)
            [FieldOffset(12)] private float EmptyValue2; // float (4 bytes) - 16 bytes in total

            public const int SizeInBytes = 16;
        }

        /// <summary>
        /// Caches indexed by GetVSIndex. The constructor replaces both arrays with ones sized to
        /// _vertexShaderDataList. A null entry means the shader and its layout are loaded on the
        /// next GetShaders call that needs that index.
        /// </summary>
        private SharedDXResourceWrapper<VertexShader>[] _vertexShaders = new SharedDXResourceWrapper<VertexShader>[12];
        private SharedDXResourceWrapper<InputLayout>[] _inputLayouts = new SharedDXResourceWrapper<InputLayout>[12];
        /// <summary>
        /// The position in this list is the value GetVSIndex returns, so entries and that method
        /// must stay in step; 9 entries give indices 0 to 8.
        /// </summary>
        private readonly string[] _vertexShaderDataList = new string[]
        {
            "SuperInstancedShader-mainVS_PerVertex.vs",
            "SuperInstancedShader-mainVS_PerVertex-UseGlobalWorld.vs",

            "SuperInstancedShader-mainVS_PerPixel.vs",
            "SuperInstancedShader-mainVS_PerPixel-UseGlobalWorld.vs",
            "SuperInstancedShader-mainVS_PerPixel-UseGlobalWorld-Texture.vs",

            "SuperInstancedShader-mainVS_PerPixel-ScreenSpaceScale.vs",

            "SuperInstancedShader-mainVS_SolidColor.vs",
            "SuperInstancedShader-mainVS_SolidColor-Texture.vs",

            "SuperInstancedShader-mainVS_InstanceIdColor.vs",
        };

        /// <summary>
        /// Pixel shaders loaded on demand in GetShaders. One vertex-shader index can pair with
        /// different pixel shaders, so these are cached separately.
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _pixelShaderPerVertex;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderPerPixel;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderPerPixelTexture;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderSolidColorTexture;

        private void CreateShaders()
        {
            _inputElements = InputElementFactory.GetStandardInstancedInputElements(false);
            _inputElementsForMatrixInstance = InputElementFactory.GetStandardInstancedInputElements(true);

            CreateConstantBuffers();
        }

        /// <summary>
        /// Maps the six flags to an index into _vertexShaderDataList by priority: instance ID color
        /// wins over everything, then screen-space scaling, then solid color (7 with texture, 6
        /// without), then texture (4), then per-pixel (2 for an identity world matrix, 3
        /// otherwise), and finally per-vertex (0 identity, 1 otherwise). Example: per-pixel,
        /// non-identity matrix and no other flags gives 3; adding a texture gives 4 whatever the
        /// matrix or shading flag.
        /// </summary>
        private static int GetVSIndex(bool isPerPixelShading, bool isIdentityMatrix, bool isSolidColorShader, bool hasDiffuseTexture, bool isScreenSpaceScaling, bool useInstanceIdColor)
        {
            if (useInstanceIdColor)
                return 8;

            if (isScreenSpaceScaling)
                return 5;

            // Solid color
            if (isSolidColorShader)
            {
                if (hasDiffuseTexture)
                    return 7;

                return 6;
            }


            // PreShaded colors
            if (hasDiffuseTexture)
                return 4;

            if (isPerPixelShading)
            {
                if (isIdentityMatrix)
                    return 2;

                return 3;
            }


            // Non pre-shaded
            if (isIdentityMatrix)
                return 0;

            return 1;
        }

        /// <summary>
        /// Returns the shader triple for the given flags, loading from EffectsManager on first use
        /// and serving the cached wrappers afterwards.
        /// </summary>
        private void GetShaders(bool isPerPixelShading, bool isWorldMatrixIdentity, bool isSolidColorShader, bool hasDiffuseTexture, bool isScreenSpaceScaling, bool useInstanceIdColor, out VertexShader vertexShader, out InputLayout inputLayout, out PixelShader pixelShader)
        {
            // Without the device no shader can be loaded, so this fails early instead of at the
            // EffectsManager access below.
            if (parentDXDevice == null)
                throw new Exception("parentDXDevice not yet initialized when calling GetShaders");

            int vsIndex = GetVSIndex(isPerPixelShading, isWorldMatrixIdentity, isSolidColorShader, hasDiffuseTexture, isScreenSpaceScaling, useInstanceIdColor);

            var vsWrapper = _vertexShaders[vsIndex];

            SharedDXResourceWrapper<InputLayout> inputLayoutWrapper;
            if (vsWrapper == null)
            {
                string vsFileName = _vertexShaderDataList[vsIndex];

                // The vertex shader and its input layout are created together and cached at the
                // same index, so the else branch can take the layout without reloading. The
                // element set is chosen by hasDiffuseTexture at the first load of this index.
                vsWrapper = parentDXDevice.EffectsManager.GetVertexShader(EmbededShaderFilesPrefix + vsFileName, hasDiffuseTexture ? _inputElementsForMatrixInstance : _inputElements, out inputLayoutWrapper, true);
                _vertexShaders[vsIndex] = vsWrapper;
                _inputLayouts[vsIndex] = inputLayoutWrapper;
            }
            else
            {
                inputLayoutWrapper = _inputLayouts[vsIndex];
            }


            SharedDXResourceWrapper<PixelShader> psWrapper;


            // With a texture, solid color selects the solid-color texture shader and every other
            // case the per-pixel texture shader. Without a texture, only plain per-pixel shading
            // (not solid color, not instance ID) uses the per-pixel shader, and all remaining
            // cases use the per-vertex shader.
            if (hasDiffuseTexture)
            {
                if (isSolidColorShader)
                {
                    if (_pixelShaderSolidColorTexture == null)
                        _pixelShaderSolidColorTexture = parentDXDevice.EffectsManager.GetPixelShader(EmbededShaderFilesPrefix + "SuperInstancedShader_SolidColor-Texture.ps", true);

                    psWrapper = _pixelShaderSolidColorTexture;
                }
                else
                {
                    if (_pixelShaderPerPixelTexture == null)
                        _pixelShaderPerPixelTexture = parentDXDevice.EffectsManager.GetPixelShader(EmbededShaderFilesPrefix + "SuperInstancedShader-PerPixel-Texture.ps", true);

                    psWrapper = _pixelShaderPerPixelTexture;
                }
            }
            else
            {
                if (isPerPixelShading && !isSolidColorShader && !useInstanceIdColor)
                {
                    if (_pixelShaderPerPixel == null)
                        _pixelShaderPerPixel = parentDXDevice.EffectsManager.GetPixelShader(EmbededShaderFilesPrefix + "SuperInstancedShader_PerPixel.ps", true);

                    psWrapper = _pixelShaderPerPixel;
                }
                else
                {
                    if (_pixelShaderPerVertex == null)
                        _pixelShaderPerVertex = parentDXDevice.EffectsManager.GetPixelShader(EmbededShaderFilesPrefix + "SuperInstancedShader_PerVertex.ps", true);

                    psWrapper = _pixelShaderPerVertex;
                }
            }


            // Only the raw resources are handed out; the wrappers stay in the cache fields until
            // Destroy disposes them.
            vertexShader = vsWrapper.Resource;
            inputLayout = inputLayoutWrapper.Resource;
            pixelShader = psWrapper.Resource;
        }



        /// <summary>
        /// Called from CreateShaders during initialization, so parentDXDevice must already be
        /// available. The screen-space GPU buffer is not created here; only its CPU struct is
        /// prepared.
        /// </summary>
        private void CreateConstantBuffers()
        {
            _perFrameLightsConstantBufferData = new LightPacker.LightsConstantBuffer();
            // Allocated once here; ApplyPerFrameSettings passes this same struct to
            // PackLightBuffer in every frame.
            _perFrameLightsConstantBufferData.Lights = new LightPacker.LightData[MaxNumberOfLightsInConstantBuffer];

            _perFrameLightsConstantBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.LightsConstantBuffer.SizeInBytes, "SuperInstancedShader_PerFrameLightsConstantBuffer");


            _perFrameCameraConstantBufferData = new LightPacker.ShadowCameraData();
            _perFrameCameraConstantBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "SuperInstancedShader_PerFrameCameraConstantBuffer");


            _perObjectConstantBufferData = new ObjectConstants();
            _perObjectConstantBuffer = parentDXDevice.CreateConstantBuffer(ObjectConstants.SizeInBytes, "SuperInstancedShader_PerObjectConstantsBuffer");


            _screenSpaceScaleDataBufferData = new ScreenSpaceScaleConstants();
        }

        /// <summary>
        /// Creates the slot 3 buffer on first use and uploads the CPU struct once. After that, the
        /// early return means later edits to _screenSpaceScaleDataBufferData are not uploaded by
        /// this method.
        /// </summary>
        private void CreateScreenSpaceConstantBufferIfNeeded(RenderingContext renderingContext)
        {
            if (_screenSpaceScaleDataBuffer != null)
                return;

            _screenSpaceScaleDataBuffer = parentDXDevice.CreateConstantBuffer(ScreenSpaceScaleDataBufferSize, "SuperInstancedShader_ScreenSpaceScaleDataConstantBuffer");
            renderingContext.DeviceContext.UpdateSubresource(ref _screenSpaceScaleDataBufferData, _screenSpaceScaleDataBuffer);
        }

        /// <summary>
        /// Sets the camera and lights constant buffers; must be called once per frame before SetMaterialConstantBuffer and ApplyShaders.
        /// </summary>
        /// <param name="camera">camera</param>
        /// <param name="lights">lights</param>
        /// <param name="renderingContext">RenderingContext</param>
        public void ApplyPerFrameSettings(ICamera camera, System.Collections.Generic.IList<Lights.ILight> lights, RenderingContext renderingContext)
        {
            // Lazy initialization lets the first per-frame call create the input elements and
            // constant buffers.
            if (!IsInitialized)
                InitializeResources(renderingContext.DXDevice);

            _renderingContext = renderingContext;
            _contextStatesManager = renderingContext.ContextStatesManager;

            var context = renderingContext.DeviceContext;

            // The camera is packed into the ShadowCameraData layout: LightPosition carries the
            // camera position and DepthBias the far plane distance, so the shaders read them at
            // those offsets.
            _perFrameCameraConstantBufferData.ViewProjection = camera.GetViewProjection();
            _perFrameCameraConstantBufferData.LightPosition = camera.GetCameraPosition(); // camera position
            _perFrameCameraConstantBufferData.DepthBias = camera.FarPlaneDistance;

            context.UpdateSubresource(ref _perFrameCameraConstantBufferData, _perFrameCameraConstantBuffer);

            // Lights are packed into the fixed array first, then the whole struct is serialized
            // and uploaded.
            LightPacker.PackLightBuffer(lights, ref _perFrameLightsConstantBufferData);

            CommonUtils.UpdateConstantBuffer(context, _perFrameLightsConstantBufferData, ref _perFrameLightsConstantBufferBytes, _perFrameLightsConstantBuffer);
        }

        /// <summary>
        /// SetMaterialConstantBuffer method is called before we start rendering instanced objects. It sets the constant buffer parameters for the material.
        /// </summary>
        /// <param name="material">DiffuseMaterial that is used by instanced objects.</param>
        /// <param name="renderablePrimitive">First RenderablePrimitive for an instanced objects.</param>
        /// <param name="useInstanceObjectColor">useInstanceObjectColor. By default InstancedModelVisual3DDXScene checks if all objects in the instanced group has the same object color.</param>
        /// <param name="hasAlphaBlend">hasAlpahBlend.</param>
        public void SetMaterialConstantBuffer(Material material, RenderablePrimitiveBase renderablePrimitive, bool useInstanceObjectColor, bool hasAlphaBlend)
        {
            // _isPerObjectDataChanged works as a dirty flag for this call. Every field that changes
            // sets it, and the per-object buffer is uploaded only when it is set. ApplyShaders
            // also reads it to decide whether the constant buffers must be bound again.
            _isPerObjectDataChanged = false;

            // _renderingContext is set by ApplyPerFrameSettings, which must be called before materials can be applied.
            if (_renderingContext == null)
                throw new DXEngineException("SetMaterialConstantBuffer called without calling ApplyPerFrameSettings. This is usually caused by not registering the effect to EffectsManager.");

            var context = _renderingContext.DeviceContext;

            // Defaults used when the material is not an IDiffuseMaterial: flag value 1 and white
            // color.
            byte isPreMultipliedColorValue = 1;
            Color4 diffuseColor = Color4.White; // Because DiffuseColor = White in the instance data structure, then DiffuseMaterial Alpha is also placed there


            // Check diffuse color (is it premultiplied alpha color or not)
            var diffuseMaterial = material as IDiffuseMaterial;
            if (diffuseMaterial != null)
            {
                isPreMultipliedColorValue = diffuseMaterial.IsPreMultipliedAlphaColor ? (byte)0 : (byte)1; // diffuseMaterial.IsPreMultipliedAlphaColor actually means "isNonPreMultipliedAlphaColor"

                if (_perObjectConstantBufferData.IsPreMultiplied != isPreMultipliedColorValue)
                {
                    _perObjectConstantBufferData.IsPreMultiplied = isPreMultipliedColorValue;
                    _isPerObjectDataChanged = true;
                }

                // With per-instance colors, the material's diffuse color and alpha are not
                // written, and white remains in the buffer.
                if (!useInstanceObjectColor)
                    diffuseColor = new Color4(diffuseMaterial.DiffuseColor, diffuseMaterial.Alpha);
            }


            // Check specular
            var specularMaterial = material as ISpecularMaterial;

            byte hasSpecularColor;
            float specularPower;
            Vector4 specularColorPowerVector;

            if (specularMaterial != null && specularMaterial.HasSpecularColor)
            {
                hasSpecularColor = 1;

                specularPower = specularMaterial.SpecularPower;

                // Powers below 1 are clamped; for example, a specular power of 0.5 is sent as 1.
                if (specularPower < 1)
                    specularPower = 1;

                specularColorPowerVector = new Vector4(specularMaterial.SpecularColor.Red, specularMaterial.SpecularColor.Green, specularMaterial.SpecularColor.Blue, specularPower);
            }
            else
            {
                hasSpecularColor = 0;
                // Without specular the vector is (0, 0, 0, 1), keeping a power of 1 in W, as in
                // the clamped case.
                specularColorPowerVector = new Vector4(0, 0, 0, 1);
            }


            if (_perObjectConstantBufferData.HasSpecular != hasSpecularColor)
            {
                _perObjectConstantBufferData.HasSpecular = hasSpecularColor;
                _isPerObjectDataChanged = true;
            }

            // Each field is compared with its stored value before assignment, so identical
            // consecutive materials produce no upload.
            if (_perObjectConstantBufferData.SpecularColor != specularColorPowerVector)
            {
                _perObjectConstantBufferData.SpecularColor = specularColorPowerVector;
                _isPerObjectDataChanged = true;
            }


            byte useInstanceObjectColorByte = useInstanceObjectColor ? (byte)1 : (byte)0;
            if (_perObjectConstantBufferData.UseInstanceColor != useInstanceObjectColorByte)
            {
                _perObjectConstantBufferData.UseInstanceColor = useInstanceObjectColorByte;
                _isPerObjectDataChanged = true;
            }



            float backFaceSign = renderablePrimitive.IsBackFaceMaterial ? -1 : 1; // When IsBackFaceMaterial is set the normals are multiplied by -1.

            if (_perObjectConstantBufferData.BackFaceSign != backFaceSign)
            {
                _perObjectConstantBufferData.BackFaceSign = backFaceSign;
                _isPerObjectDataChanged = true;
            }



            // Matrix
            if (renderablePrimitive.IsWorldMatrixIdentity)
            {
                // Identity is written only on the transition from a non-identity matrix, so
                // consecutive identity primitives do not mark the data dirty.
                if (!_isIdentityMatrix)
                {
                    _perObjectConstantBufferData.WorldMatrix = Matrix.Identity;
                    _isIdentityMatrix = true;
                    _isPerObjectDataChanged = true;
                }
            }
            else
            {
                // A non-identity matrix is not compared with the previous one, so it always marks
                // the buffer dirty and forces an upload.
                _perObjectConstantBufferData.WorldMatrix = renderablePrimitive.WorldMatrix;
                _isIdentityMatrix = false;
                _isPerObjectDataChanged = true;
            }


            BlendState blendState;
            // Default blend is premultiplied alpha when blending and opaque otherwise; a texture
            // material can override it below.
            if (hasAlphaBlend)
                blendState = _renderingContext.CommonStates.PremultipliedAlphaBlend; // We expect that Color is set with premultiplied alpha color
            else
                blendState = _renderingContext.CommonStates.Opaque;


            // Texture
            var diffuseTextureMaterial = material as IDiffuseTextureMaterial;
            // Only the first texture and the first sampler are used. A null array, an empty array
            // or a null first element counts as no texture.
            if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures.Length > 0 && diffuseTextureMaterial.DiffuseTextures[0] != null)
            {
                _hasDiffuseTexture = true;

                // The texture goes to pixel shader resource slot 0, and the sampler below goes to
                // sampler slot 0.
                _contextStatesManager.SetPixelShaderResource(diffuseTextureMaterial.DiffuseTextures[0], 0);


                SamplerState samplerToSet;
                if (diffuseTextureMaterial.SamplerStates != null && diffuseTextureMaterial.SamplerStates.Length > 0 && diffuseTextureMaterial.SamplerStates[0] != null)
                    samplerToSet = diffuseTextureMaterial.SamplerStates[0];
                else
                    samplerToSet = _renderingContext.CommonStates.WrapSampler;

                _contextStatesManager.SetSamplerState(samplerToSet, 0);


                if (diffuseTextureMaterial.TextureBlendState != null)
                    blendState = diffuseTextureMaterial.TextureBlendState;


                // The threshold is copied without comparison; the dirty flag set at the end of
                // this block covers it.
                _perObjectConstantBufferData.AlphaClipThreshold = diffuseTextureMaterial.AlphaClipThreshold;


                // A black diffuse color, a missing diffuse material or per-instance color each
                // leave the texture untinted by using white; otherwise the material color computed
                // above is kept.
                if (useInstanceObjectColor || diffuseMaterial == null || diffuseMaterial.DiffuseColor == Color3.Black)
                    diffuseColor = Color4.White;


                // Textured materials always upload, because the texture-related fields are not
                // compared one by one.
                _isPerObjectDataChanged = true;
            }
            else
            {
                _perObjectConstantBufferData.AlphaClipThreshold = 0;
                _hasDiffuseTexture = false;
            }



            if (_perObjectConstantBufferData.DiffuseColor != diffuseColor)
            {
                _perObjectConstantBufferData.DiffuseColor = diffuseColor;
                _isPerObjectDataChanged = true;
            }


            // The blend state is assigned on every call, whatever the dirty flag says.
            _contextStatesManager.BlendState = blendState;

            // A single UpdateSubresource after all fields are settled covers every change above.
            if (_isPerObjectDataChanged)
                context.UpdateSubresource(ref _perObjectConstantBufferData, _perObjectConstantBuffer);
        }

        /// <summary>
        /// ApplyShaders method is called before we start rendering instanced objects. It selects the correct shaders to use with the current material/object.
        /// </summary>
        /// <param name="isPerPixelShader">PerPixelShader is selected by InstancedModelVisual3DDXScene when initializing render.</param>
        /// <param name="isSolidColorShader">isSolidColorShader is selected by InstancedModelVisual3DDXScene when initializing render.</param>
        /// <param name="isScreenSpaceScaling">isScreenSpaceScaling is selected by InstancedModelVisual3DDXScene when initializing render.</param>
        /// <param name="useInstanceIdColor">If true, then the instance ID will be drawn into the screen.</param>
        public void ApplyShaders(bool isPerPixelShader, bool isSolidColorShader = false, bool isScreenSpaceScaling = false, bool useInstanceIdColor = false)
        {
            // Must follow SetMaterialConstantBuffer, because _hasDiffuseTexture, _isIdentityMatrix
            // and _isPerObjectDataChanged come from that call. A texture forces per-pixel mode,
            // which also changes which buffers are bound below.
            if (_hasDiffuseTexture)
                isPerPixelShader = true; // always per-pixel with diffuse texture

            VertexShader vertexShader;
            PixelShader pixelShader;
            InputLayout inputLayout;

            GetShaders(isPerPixelShader, _isIdentityMatrix, isSolidColorShader, _hasDiffuseTexture, isScreenSpaceScaling, useInstanceIdColor, out vertexShader, out inputLayout, out pixelShader);

            // The input layout and buffers are rebound when SetVertexShader returns true or the
            // per-object data changed; otherwise the bindings from the previous call stay in
            // place.
            if (_contextStatesManager.SetVertexShader(vertexShader) || _isPerObjectDataChanged)
            {
                _contextStatesManager.InputLayout = inputLayout;

                _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameCameraConstantBuffer, 0);

                // Slot layout: 0 camera, 1 lights, 2 per-object, 3 screen-space. Lights go to the
                // vertex stage only for per-vertex shading; per-pixel shading binds them to the
                // pixel stage below.
                if (!isPerPixelShader)
                    _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameLightsConstantBuffer, 1);

                _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantBuffer, 2, true);
            }

            // screen space
            if (isScreenSpaceScaling)
            {
                CreateScreenSpaceConstantBufferIfNeeded(_renderingContext);
                _contextStatesManager.SetVertexShaderConstantBuffer(_screenSpaceScaleDataBuffer, 3);
            }
            else // Always unset constant buffer so other shadeds will not use residual constant buffer data
                _contextStatesManager.SetVertexShaderConstantBuffer(null, 3);


            // Called unconditionally so the pixel shader is always set; its return value drives
            // the rebinding test below.
            bool isPixelShaderChanged = _contextStatesManager.SetPixelShader(pixelShader);

            // Pixel-stage buffers are bound only in per-pixel mode, and only when the shader or
            // the per-object data changed.
            if (isPerPixelShader && (_isPerObjectDataChanged || isPixelShaderChanged))
            {
                _contextStatesManager.SetPixelShaderConstantBuffer(_perFrameCameraConstantBuffer, 0);
                _contextStatesManager.SetPixelShaderConstantBuffer(_perFrameLightsConstantBuffer, 1);
                _contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantBuffer, 2, true);
            }
        }

        /// <summary>
        /// Dispose method from DXEngine that destroys all internal data properly.
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls return immediately.
            if (IsDisposed)
                return;

            try
            {
                // On the finalizer path the managed wrappers are not touched, but the finally
                // block still runs base.Dispose.
                if (!disposing)
                    return;

                // Constant buffers are released first, then Destroy releases the shader wrappers,
                // and the context references are dropped last.
                DisposeHelper.DisposeAndNullify(ref _perObjectConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _perFrameLightsConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _perFrameCameraConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _screenSpaceScaleDataBuffer);

                Destroy();

                _contextStatesManager = null;
                _renderingContext = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Releases every cached shader wrapper and input layout. The entries are nulled, so
        /// GetShaders would treat them as not loaded.
        /// </summary>
        private void Destroy()
        {
            DisposeHelper.DisposeAndNullify(ref _pixelShaderPerVertex);
            DisposeHelper.DisposeAndNullify(ref _pixelShaderPerPixel);
            DisposeHelper.DisposeAndNullify(ref _pixelShaderPerPixelTexture);
            DisposeHelper.DisposeAndNullify(ref _pixelShaderSolidColorTexture);

            if (_vertexShaders != null)
            {
                for (int i = 0; i < _vertexShaders.Length; i++)
                {
                    var sharedResourceWrapper = _vertexShaders[i];
                    if (sharedResourceWrapper != null)
                    {
                        sharedResourceWrapper.Dispose();
                        _vertexShaders[i] = null;
                    }
                }
            }
            if (_inputLayouts != null)
            {
                for (int i = 0; i < _inputLayouts.Length; i++)
                {
                    var sharedResourceWrapper = _inputLayouts[i];
                    if (sharedResourceWrapper != null)
                    {
                        sharedResourceWrapper.Dispose();
                        _inputLayouts[i] = null;
                    }
                }
            }
        }
    }
}
