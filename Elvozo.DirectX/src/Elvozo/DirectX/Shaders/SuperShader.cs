/*
 * Renders objects with the standard material model when lights are not handled by the simpler
 * shader, binding constant buffers, textures, render states and compiled shaders to the device
 * context. ApplyPerFrameSettings must run first in each frame: it stores the rendering context and
 * lights, fills the camera buffer and packs the first group of lights. ApplyMaterial then writes
 * the per-object buffer, picks culling, blend and depth states and one of four pixel shaders. When
 * there are more enabled directional and point lights than LightPacker.MaxLights, the caller asks
 * GetRequiredRenderingPassesCount for the pass count and calls ApplyRenderingPass for each pass
 * before ApplyMaterial. Later passes add their light with additive blending.
 */
using System.Collections.Generic;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Shaders
{
    /// <summary>
    /// SuperShader is the shader of the StandardEffect that is used when the lighting cannot be rendered by the DirectionalLightShader
    /// (more than 3 directional lights, point or spot lights, SSAO, shadows or multi-map materials).
    /// <para>
    /// The lights are packed with <see cref="LightPacker"/> into one lights constant buffer with up to LightPacker.MaxLights lights.
    /// When there are more lights, the objects are rendered in more rendering passes (see GetRequiredRenderingPassesCount and ApplyRenderingPass):
    /// each pass renders the next group of lights and adds its result to the previous passes (additive blending).
    /// </para>
    /// </summary>
    public class SuperShader : SharedDXDeviceResource, IStandardShader
    {
        /// <summary>
        /// Prepended to every shader name passed to EffectsManager, so all vertex and pixel shaders
        /// are looked up under the same prefix.
        /// </summary>
        private const string ShaderPathPrefix = "SuperShader.bytecode.";

        /// <summary>
        /// Camera data for the vertex and pixel shaders; it is written to the GPU only when the
        /// internal camera buffer is the one in use.
        /// </summary>
        private LightPacker.ShadowCameraData _perFrameCameraData;
        /// <summary>
        /// The camera buffer that is bound to slot 0: either the internal buffer or one given to
        /// SetCustomPerFrameConstantBuffers.
        /// </summary>
        private Buffer _perFrameCameraConstantsBuffer;
        private Buffer _perFrameCameraConstantsBufferInternal;

        private LightPacker.LightsConstantBuffer _perFrameLightsData;
        /// <summary>
        /// Scratch byte array handed by ref to CommonUtils.UpdateConstantBuffer each time the
        /// lights data is uploaded.
        /// </summary>
        private byte[] _perFrameLightsDataBytes;
        /// <summary>
        /// The lights buffer that is bound to slot 1; when it is not the internal buffer, no lights
        /// are packed by this class.
        /// </summary>
        private Buffer _perFrameLightsConstantsBuffer;
        private Buffer _perFrameLightsConstantsBufferInternal;

        /// <summary>
        /// Per-object material and world matrix data, refilled and uploaded on every ApplyMaterial
        /// call.
        /// </summary>
        private DirectionalLightShader.MaterialConstants _perObjectData;
        private Buffer _perObjectConstantsBuffer;

        private LightPacker.ShadowLightsBuffer _shadowLightsData;
        private byte[] _shadowLightsDataBytes;
        private Buffer _shadowLightsConstantsBuffer;
        /// <summary>
        /// Shadow depth texture of the first shadow light; null means shadows are off, and
        /// ApplyMaterial then picks a shader without shadows.
        /// </summary>
        private ShaderResourceView _shadowDepthView;

        private InputElement[] _inputElements;

        /// <summary>
        /// Each shader wrapper starts as null and is loaded once, on first use, by
        /// EnsureVertexShader or EnsurePixelShader.
        /// </summary>
        private SharedDXResourceWrapper<VertexShader> _vertexShader;
        private SharedDXResourceWrapper<VertexShader> _vertexShaderShadow;
        private SharedDXResourceWrapper<InputLayout> _inputLayout;
        private SharedDXResourceWrapper<InputLayout> _inputLayoutShadow;

        private SharedDXResourceWrapper<PixelShader> _pixelShaderPerVertex;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderPerPixel;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderPerPixelTexture;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderShadow;

        private IList<ILight> _lights;
        private RenderingContext _renderingContext;
        /// <summary>
        /// Material from the last ApplyMaterial call, read by ApplyMaterialOverrides.
        /// </summary>
        private Material _material;
        private ShaderQuality _currentShaderQuality;
        /// <summary>
        /// Index of the light group being drawn; ApplyMaterial uses a value above 0 to switch to
        /// additive blending.
        /// </summary>
        private int _renderingPassIndex;

        /// <summary>
        /// Gets frame number when the current shader was last applied with ApplyPerFrameSettings.
        /// </summary>
        public int LastUsedFrameNumber { get; private set; }

        /// <summary>
        /// Gets or sets the shadow threshold: a pixel is in the shadow only when the shadow depth value is greater or equal to this value.
        /// </summary>
        public float ShadowThreshold { get; set; }

        /// <summary>
        /// Gets or sets the bias that is added to the depth when comparing it with the shadow map.
        /// </summary>
        public float ShadowDepthBias { get; set; }

        /// <summary>
        /// Initializes a new instance of the SuperShader class.
        /// </summary>
        public SuperShader()
            : base("SuperShader")
        {
            // A value of -1 marks that ApplyPerFrameSettings has not run yet;
            // ResetLastUsedFrameNumber sets the same value again.
            LastUsedFrameNumber = -1;
        }

        /// <inheritdoc />
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Repeated calls keep the buffers created on the first call.
            if (IsInitialized)
                return;

            // One vertex layout (position, normal, texture coordinate) is shared by both the plain
            // and the shadow vertex shader.
            _inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate);

            _perFrameCameraConstantsBufferInternal = dxDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "SuperShader_perFrameCameraConstantsBuffer");
            _perFrameLightsConstantsBufferInternal = dxDevice.CreateConstantBuffer(LightPacker.LightsConstantBuffer.SizeInBytes, "SuperShader_perFrameLightsConstantsBuffer");
            _perObjectConstantsBuffer = dxDevice.CreateConstantBuffer(DirectionalLightShader.MaterialConstants.SizeInBytes, "SuperShader_perObjectConstantsBuffer");

            // A custom buffer set with SetCustomPerFrameConstantBuffers before initialization is
            // kept. Only a still-empty slot falls back to the internal buffer that was just
            // created.
            if (_perFrameCameraConstantsBuffer == null)
                _perFrameCameraConstantsBuffer = _perFrameCameraConstantsBufferInternal;

            if (_perFrameLightsConstantsBuffer == null)
                _perFrameLightsConstantsBuffer = _perFrameLightsConstantsBufferInternal;

            // The lights array is given its full MaxLights length once, so later packing can reuse
            // it on every pass.
            _perFrameLightsData = new LightPacker.LightsConstantBuffer();
            _perFrameLightsData.Lights = new LightPacker.LightData[LightPacker.MaxLights];
        }

        /// <summary>
        /// Resets LastUsedFrameNumber to -1 so that ApplyPerFrameSettings is called again in the same frame number (see StandardEffect.ApplyMaterial).
        /// </summary>
        public void ResetLastUsedFrameNumber()
        {
            LastUsedFrameNumber = -1;
        }

        /// <inheritdoc />
        public void PreloadShaders()
        {
            EnsureVertexShader(false);
            EnsureVertexShader(true);
            EnsurePixelShader(ref _pixelShaderPerVertex, "SuperShader_PerVertex.ps");
            EnsurePixelShader(ref _pixelShaderPerPixel, "SuperShader_PerPixel.ps");
            EnsurePixelShader(ref _pixelShaderPerPixelTexture, "SuperShader_PerPixel-Texture.ps");
            EnsurePixelShader(ref _pixelShaderShadow, "SuperShader_PerPixel-Shadow.ps");
        }

        /// <inheritdoc />
        public void SetCustomPerFrameConstantBuffers(Buffer perFrameCameraConstantsBuffer, Buffer perFrameLightsConstantsBuffer)
        {
            // Passing null restores the internal buffer. When this runs before initialization, the
            // internal buffer is still null, and OnInitializeResources then fills the empty slot.
            _perFrameCameraConstantsBuffer = perFrameCameraConstantsBuffer ?? _perFrameCameraConstantsBufferInternal;
            _perFrameLightsConstantsBuffer = perFrameLightsConstantsBuffer ?? _perFrameLightsConstantsBufferInternal;
        }

        /// <inheritdoc />
        public void ResetRenderableGeometryMaterialFlagsValue()
        {
            // SuperShader does not cache material values in RenderablePrimitiveBase.MaterialFlags, so there is nothing to reset.
        }

        /// <summary>
        /// Sets the data of the light that casts the shadow (only the first ShadowLightData is used; null or empty array disables shadows).
        /// </summary>
        public void SetShadowMappingParameters(ShadowLightData[] shadowLightsData, RenderingContext renderingContext)
        {
            // Nulling the depth view is enough to turn shadows off, because ApplyMaterial needs
            // both the view and the buffer to use the shadow shaders.
            if (shadowLightsData == null || shadowLightsData.Length == 0 || shadowLightsData[0] == null)
            {
                _shadowDepthView = null;
                return;
            }

            var shadowLightData = shadowLightsData[0];

            // The shadow buffer and its one-element arrays are created lazily on the first call
            // that has a shadow light. They are reused afterwards, so only one shadow light is
            // ever packed.
            if (_shadowLightsConstantsBuffer == null)
            {
                _shadowLightsConstantsBuffer = renderingContext.DXDevice.CreateConstantBuffer(LightPacker.ShadowLightsBuffer.SizeInBytes, "SuperShader_shadowLightsConstantsBuffer");
                _shadowLightsData.ShadowWVPs = new Matrix[1];
                _shadowLightsData.ShadowLights = new LightPacker.LightData[1];
            }

            // Packs the light's matrix and light data together with the current ShadowThreshold
            // and ShadowDepthBias. Changing those properties has effect only on the next call.
            LightPacker.PackShadowLight(shadowLightData, ShadowThreshold, ShadowDepthBias, ref _shadowLightsData);

            CommonUtils.UpdateConstantBuffer(renderingContext.DeviceContext, _shadowLightsData, ref _shadowLightsDataBytes, _shadowLightsConstantsBuffer);
            _shadowDepthView = shadowLightData.ShadowDepthView;
        }

        /// <summary>
        /// Returns the number of rendering passes that are needed to render all the lights (each pass renders up to LightPacker.MaxLights lights).
        /// </summary>
        public static int GetRequiredRenderingPassesCount(IList<ILight> lights, RenderingContext renderingContext)
        {
            // Counts with the same filter that PackLightsForRenderingPass uses (enabled
            // directional or point lights; ambient lights excluded), so the pass count matches the
            // groups it packs.
            int lightsCount = CountPackedLights(lights);

            // Zero lights still need one pass, because the objects and the ambient light are still
            // drawn.
            if (lightsCount <= LightPacker.MaxLights)
                return 1;

            // Ceiling division. If MaxLights were 8, then 17 lights would give (17 + 7) / 8 = 3
            // passes: 8, 8 and 1 lights.
            return (lightsCount + LightPacker.MaxLights - 1) / LightPacker.MaxLights;
        }

        /// <inheritdoc />
        public void ApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // Lazily creates the buffers when the shader is used before the device initialized it.
            if (!IsInitialized)
                InitializeResources(renderingContext.DXDevice);

            _renderingContext = renderingContext;
            _lights = lights;
            // Stored for ApplyMaterial, where a material with ShaderQuality.Default falls back to
            // this scene value.
            _currentShaderQuality = renderingContext.DXScene.ShaderQuality;
            // Recorded so that callers can tell whether the per-frame settings were already
            // applied in this frame.
            LastUsedFrameNumber = renderingContext.FrameNumber;

            // A custom camera buffer is filled by whoever supplied it, so the camera data is
            // uploaded only to the internal buffer.
            if (_perFrameCameraConstantsBuffer == _perFrameCameraConstantsBufferInternal)
            {
                _perFrameCameraData.ViewProjection = camera.GetViewProjection();
                _perFrameCameraData.LightPosition = camera.GetCameraPosition(); // camera position is stored in the same place as light position in ShadowCameraData
                // The DepthBias field of the shared struct carries the camera's far plane distance
                // here.
                _perFrameCameraData.DepthBias = camera.FarPlaneDistance;

                renderingContext.DeviceContext.UpdateSubresource(ref _perFrameCameraData, _perFrameCameraConstantsBufferInternal);
            }

            // Always starts at the first light group, so a single-pass render needs no
            // ApplyRenderingPass call.
            PackLightsForRenderingPass(0);
        }

        /// <summary>
        /// Packs the group of lights for the specified rendering pass and sets additive blending for all passes after the first one.
        /// </summary>
        public void ApplyRenderingPass(int renderingPassIndex, RenderingContext renderingContext)
        {
            // The context is refreshed because PackLightsForRenderingPass uploads through its
            // DeviceContext. ApplyMaterial must follow this call so that the new pass index
            // selects additive blending.
            _renderingContext = renderingContext;
            PackLightsForRenderingPass(renderingPassIndex);
        }

        /// <inheritdoc />
        public void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // _renderingContext is set only by ApplyPerFrameSettings or ApplyRenderingPass, so
            // null here means neither ran.
            if (_renderingContext == null)
                throw new DXEngineException("ApplyMaterial called without calling ApplyPerFrameSettings. This is usually caused by not registering the effect to EffectsManager.");

            _material = material;

            var contextStatesManager = _renderingContext.ContextStatesManager;
            var commonStates = _renderingContext.CommonStates;

            bool hasTransparency = false;
            BlendState blendState = null;

            var diffuseMaterial = material as IDiffuseMaterial;
            if (diffuseMaterial != null)
            {
                float alpha = diffuseMaterial.Alpha;
                var diffuseColor = diffuseMaterial.DiffuseColor;

                // A premultiplied color is used as is. Otherwise RGB is multiplied by alpha: color
                // (1, 0.5, 0) with alpha 0.5 becomes (0.5, 0.25, 0, 0.5).
                if (diffuseMaterial.IsPreMultipliedAlphaColor)
                    _perObjectData.diffuseColor = new Color4(diffuseColor.Red, diffuseColor.Green, diffuseColor.Blue, alpha);
                else
                    _perObjectData.diffuseColor = new Color4(diffuseColor.Red * alpha, diffuseColor.Green * alpha, diffuseColor.Blue * alpha, alpha);

                hasTransparency = diffuseMaterial.HasTransparency;
            }
            else
            {
                // Materials without a diffuse color get opaque black. Their transparency comes
                // only from ITransparentMaterial.
                _perObjectData.diffuseColor = new Color4(0, 0, 0, 1);
                hasTransparency = material is ITransparentMaterial transparentMaterial && transparentMaterial.HasTransparency;
            }

            var specularMaterial = material as ISpecularMaterial;
            if (specularMaterial != null && specularMaterial.HasSpecularColor)
            {
                _perObjectData.specularEnabled = 1;
                // The specular power is clamped to at least 1, so a power of 0 or 0.3 is sent as
                // 1.
                _perObjectData.specularColor = new Vector4(specularMaterial.SpecularColor.Red, specularMaterial.SpecularColor.Green, specularMaterial.SpecularColor.Blue, System.Math.Max(1, specularMaterial.SpecularPower));
            }
            else
            {
                _perObjectData.specularEnabled = 0;
                _perObjectData.specularColor = new Vector4(0, 0, 0, 1);
            }

            var emissiveMaterial = material as IEmissiveMaterial;
            _perObjectData.emissiveColor = emissiveMaterial != null ? emissiveMaterial.EmissiveColor : Color3.Black;
            // An emissive-only material is added onto what is already drawn. A texture or
            // multi-map blend state set later in this method replaces this choice.
            if (emissiveMaterial != null && emissiveMaterial.HasOnlyEmissiveColor)
                blendState = commonStates.PremultipliedAdditiveBlend;

            bool isTwoSided = material is ITwoSidedMaterial twoSidedMaterial && twoSidedMaterial.IsTwoSided;
            _perObjectData.twoSidedFlag = isTwoSided ? (byte)1 : (byte)0;
            // backFaceSign is -1 only for a back-face material that is not two-sided. A two-sided
            // material keeps 1 even on its back face.
            _perObjectData.backFaceSign = (renderableGeometry.IsBackFaceMaterial && !isTwoSided) ? -1 : 1;

            ShaderResourceView diffuseTexture = null;
            SamplerState samplerState = commonStates.WrapSampler;

            var diffuseTextureMaterial = material as IDiffuseTextureMaterial;
            if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures.Length > 0)
            {
                // Only the first diffuse texture and the first sampler state are used. The wrap
                // sampler stays when the material gives no sampler.
                diffuseTexture = diffuseTextureMaterial.DiffuseTextures[0];

                if (diffuseTextureMaterial.SamplerStates != null && diffuseTextureMaterial.SamplerStates.Length > 0)
                    samplerState = diffuseTextureMaterial.SamplerStates[0];

                if (diffuseTextureMaterial.TextureBlendState != null)
                    blendState = diffuseTextureMaterial.TextureBlendState;

                _perObjectData.alphaClipThreshold = diffuseTextureMaterial.AlphaClipThreshold;
            }
            else
            {
                var multiMapMaterial = material as IMultiMapMaterial;
                if (multiMapMaterial != null && multiMapMaterial.TextureMaps != null)
                {
                    foreach (var textureMap in multiMapMaterial.TextureMaps)
                    {
                        // The loop does not stop at a match, so when several diffuse, base-color
                        // or albedo maps exist, the last one in TextureMaps is used.
                        if (textureMap.MapType == TextureMapTypes.DiffuseColor || textureMap.MapType == TextureMapTypes.BaseColor || textureMap.MapType == TextureMapTypes.Albedo)
                        {
                            diffuseTexture = textureMap.ShaderResourceView;
                            if (textureMap.SamplerState != null)
                                samplerState = textureMap.SamplerState;
                        }
                    }

                    if (multiMapMaterial.BlendState != null)
                        blendState = multiMapMaterial.BlendState;
                }

                // Alpha clipping is turned off for every material that is not a diffuse-texture
                // material.
                _perObjectData.alphaClipThreshold = 0;
            }

            // The identity case skips reading the geometry's matrices and writes Identity for
            // both.
            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                _perObjectData.worldMatrix = Matrix.Identity;
                _perObjectData.worldInverseTransposeMatrix = Matrix.Identity;
            }
            else
            {
                _perObjectData.worldMatrix = renderableGeometry.WorldMatrix;
                _perObjectData.worldInverseTransposeMatrix = renderableGeometry.WorldInverseTransposeMatrix;
            }

            // Uploaded only after every per-object field is set, so the GPU never sees a
            // half-updated material.
            _renderingContext.DeviceContext.UpdateSubresource(ref _perObjectData, _perObjectConstantsBuffer);


            // Rasterizer state (culling)
            bool isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;
            // A back-face material flips the winding that counts as front. For example,
            // counter-clockwise front faces become clockwise, so the other side is culled.
            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCounterClockwise = !isFrontCounterClockwise;

            RasterizerState rasterizerState;
            // Two-sided materials disable culling. Otherwise the winding opposite to the front
            // winding is culled: a counter-clockwise front culls clockwise triangles.
            if (isTwoSided)
                rasterizerState = commonStates.CullNone;
            else
                rasterizerState = isFrontCounterClockwise ? commonStates.CullClockwise : commonStates.CullCounterClockwise;

            // The front-winding flag is passed along with the state to the states manager.
            contextStatesManager.SetRasterizerState(rasterizerState, isFrontCounterClockwise);


            // Blend and depth states; the passes after the first one add the light of the next group of lights
            if (_renderingPassIndex > 0)
                contextStatesManager.BlendState = commonStates.AdditiveBlend;
            else if (blendState != null)
                contextStatesManager.BlendState = blendState;
            else
                contextStatesManager.BlendState = hasTransparency ? commonStates.PremultipliedAlphaBlend : commonStates.Opaque;

            // The depth state follows transparency only. A blend state from the texture or
            // multi-map material does not change it.
            contextStatesManager.DepthStencilState = hasTransparency ? commonStates.DefaultTransparentDepthStencilState : commonStates.DefaultOpaqueDepthStencilState;


            // Shaders
            ShaderQuality shaderQuality = material.PreferedShaderQuality;
            // Default means the material has no preference, so the scene quality saved in
            // ApplyPerFrameSettings is used.
            if (shaderQuality == ShaderQuality.Default)
                shaderQuality = _currentShaderQuality;

            // Shadows need both a depth view and the lazily created shadow buffer, so a null view
            // from SetShadowMappingParameters turns them off.
            bool useShadow = _shadowDepthView != null && _shadowLightsConstantsBuffer != null;

            // Loads the needed vertex shader and its input layout on first use. Their Resource
            // values are read just below.
            EnsureVertexShader(useShadow);

            contextStatesManager.InputLayout = useShadow ? _inputLayoutShadow.Resource : _inputLayout.Resource;
            contextStatesManager.SetVertexShader(useShadow ? _vertexShaderShadow.Resource : _vertexShader.Resource);

            PixelShader pixelShader;
            // The shadow shader takes priority over the texture shader. A diffuse texture is still
            // bound to slot 0 when shadows are on.
            if (useShadow)
                pixelShader = EnsurePixelShader(ref _pixelShaderShadow, "SuperShader_PerPixel-Shadow.ps");
            else if (diffuseTexture != null)
                pixelShader = EnsurePixelShader(ref _pixelShaderPerPixelTexture, "SuperShader_PerPixel-Texture.ps");
            else if (StandardEffect.IsUsingPerPixelShader(shaderQuality))
                pixelShader = EnsurePixelShader(ref _pixelShaderPerPixel, "SuperShader_PerPixel.ps");
            else
                pixelShader = EnsurePixelShader(ref _pixelShaderPerVertex, "SuperShader_PerVertex.ps");

            contextStatesManager.SetPixelShader(pixelShader);
            contextStatesManager.SetGeometryShader(null);

            // Both shader stages share the slot layout: camera data in slot 0, lights in slot 1
            // and per-object data in slot 2.
            contextStatesManager.SetVertexShaderConstantBuffer(_perFrameCameraConstantsBuffer, 0);
            contextStatesManager.SetVertexShaderConstantBuffer(_perFrameLightsConstantsBuffer, 1);
            contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, 2);

            contextStatesManager.SetPixelShaderConstantBuffer(_perFrameCameraConstantsBuffer, 0);
            contextStatesManager.SetPixelShaderConstantBuffer(_perFrameLightsConstantsBuffer, 1);
            contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantsBuffer, 2);

            if (diffuseTexture != null)
            {
                contextStatesManager.SetPixelShaderResource(diffuseTexture, 0);
                contextStatesManager.SetSamplerState(samplerState, 0);
            }

            if (useShadow)
            {
                // Shadow data uses constant buffer slot 3, the depth texture uses resource slot 1,
                // and the clamp sampler uses sampler slot 1, next to the diffuse texture and
                // sampler in slot 0.
                contextStatesManager.SetVertexShaderConstantBuffer(_shadowLightsConstantsBuffer, 3);
                contextStatesManager.SetPixelShaderConstantBuffer(_shadowLightsConstantsBuffer, 3);
                contextStatesManager.SetPixelShaderResource(_shadowDepthView, 1);
                contextStatesManager.SetSamplerState(commonStates.ClampSampler, 1);
            }

            var ssaoShadowMap = _renderingContext.DXScene.SSAOShadowMapShaderResourceView;
            // The SSAO map is bound to resource slot 2 whenever the scene provides one, whatever
            // pixel shader was chosen.
            if (ssaoShadowMap != null)
                contextStatesManager.SetPixelShaderResource(ssaoShadowMap, 2);
        }

        /// <summary>
        /// Called by an effect that uses the SuperShader's settings and then binds its own pixel shader and resources (for example EnvironmentalMapEffect):
        /// applies the settings that the material of the last ApplyMaterial call sets for itself over the SuperShader's states
        /// (the depth buffer use of an IZBufferStateMaterial instead of the default opaque or transparent depth stencil state).
        /// </summary>
        public void ApplyMaterialOverrides()
        {
            // Uses the material saved by the last ApplyMaterial, so it must be called after
            // ApplyMaterial for the same object. Materials that do not set their own depth-buffer
            // use leave the state unchanged.
            var zBufferStateMaterial = _material as IZBufferStateMaterial;
            if (zBufferStateMaterial == null)
                return;

            _renderingContext.ContextStatesManager.DepthStencilState = _renderingContext.CommonStates.GetDepthStencilState(zBufferStateMaterial.ReadZBuffer, zBufferStateMaterial.WriteZBuffer);
        }

        private void PackLightsForRenderingPass(int renderingPassIndex)
        {
            // The index is stored even when a custom lights buffer makes the method return early,
            // so additive blending still follows the pass.
            _renderingPassIndex = renderingPassIndex;

            if (_perFrameLightsConstantsBuffer != _perFrameLightsConstantsBufferInternal)
                return; // custom lights buffer is filled by the caller

            // Capacity covers a full group plus one ambient light.
            var passLights = new List<ILight>(LightPacker.MaxLights + 1);
            // Each earlier pass consumed MaxLights lights, so pass 2 skips the first 2 * MaxLights
            // enabled directional or point lights.
            int skipCount = renderingPassIndex * LightPacker.MaxLights;
            int packedLightsCount = 0;

            if (_lights != null)
            {
                foreach (var light in _lights)
                {
                    // Ambient lights are tested before IsEnabled and are not counted toward
                    // MaxLights.
                    if (light is IAmbientLight)
                    {
                        // Adding the ambient light only to the first pass keeps additive passes
                        // from adding it again.
                        if (renderingPassIndex == 0) // ambient light is added only once
                            passLights.Add(light);

                        continue;
                    }

                    // Lights that are neither directional nor point lights are skipped here and in
                    // CountPackedLights.
                    if (!light.IsEnabled || !IsPackedLight(light))
                        continue;

                    if (skipCount > 0)
                    {
                        skipCount--;
                    }
                    else if (packedLightsCount < LightPacker.MaxLights)
                    {
                        passLights.Add(light);
                        packedLightsCount++;
                    }
                }
            }

            // Packs the ambient light and up to MaxLights lights into the reused buffer struct.
            LightPacker.PackLightBuffer(passLights, ref _perFrameLightsData);

            CommonUtils.UpdateConstantBuffer(_renderingContext.DeviceContext, _perFrameLightsData, ref _perFrameLightsDataBytes, _perFrameLightsConstantsBufferInternal);
        }

        private static bool IsPackedLight(ILight light)
        {
            // Decides which lights use a light slot; both the pass count and the per-pass grouping
            // rely on this test.
            return light is IDirectionalLight || light is IPointLight;
        }

        private static int CountPackedLights(IList<ILight> lights)
        {
            // No light list means zero lights, which GetRequiredRenderingPassesCount still turns
            // into one pass.
            if (lights == null)
                return 0;

            int count = 0;
            foreach (var light in lights)
            {
                if (light.IsEnabled && IsPackedLight(light))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Needs _inputElements from OnInitializeResources, which the input layout is built from.
        /// Each variant is requested once and then cached in its field.
        /// </summary>
        private void EnsureVertexShader(bool useShadow)
        {
            if (useShadow)
            {
                if (_vertexShaderShadow == null)
                    _vertexShaderShadow = parentDXDevice.EffectsManager.GetVertexShader(ShaderPathPrefix + "SuperShader-Shadow.vs", _inputElements, out _inputLayoutShadow);
            }
            else
            {
                if (_vertexShader == null)
                    _vertexShader = parentDXDevice.EffectsManager.GetVertexShader(ShaderPathPrefix + "SuperShader.vs", _inputElements, out _inputLayout);
            }
        }

        /// <summary>
        /// The wrapper is cached through the ref field, so each pixel shader is fetched from
        /// EffectsManager only once. Later calls just return its Resource.
        /// </summary>
        private PixelShader EnsurePixelShader(ref SharedDXResourceWrapper<PixelShader> pixelShader, string shaderName)
        {
            if (pixelShader == null)
                pixelShader = parentDXDevice.EffectsManager.GetPixelShader(ShaderPathPrefix + shaderName);

            return pixelShader.Resource;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the internal buffers and the loaded shader wrappers are disposed. Custom
                // buffers given to SetCustomPerFrameConstantBuffers and the shadow depth view are
                // only dropped, as they belong to the caller.
                DisposeHelper.DisposeAndNullify(ref _perFrameCameraConstantsBufferInternal);
                DisposeHelper.DisposeAndNullify(ref _perFrameLightsConstantsBufferInternal);
                DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);
                DisposeHelper.DisposeAndNullify(ref _shadowLightsConstantsBuffer);

                DisposeHelper.DisposeAndNullify(ref _vertexShader);
                DisposeHelper.DisposeAndNullify(ref _vertexShaderShadow);
                DisposeHelper.DisposeAndNullify(ref _inputLayout);
                DisposeHelper.DisposeAndNullify(ref _inputLayoutShadow);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderPerVertex);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderPerPixel);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderPerPixelTexture);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderShadow);

                _perFrameCameraConstantsBuffer = null;
                _perFrameLightsConstantsBuffer = null;
                _shadowDepthView = null;
                _renderingContext = null;
                _material = null;
                _lights = null;
            }

            // The base class still runs its own disposal after the fields are cleared.
            base.Dispose(disposing);
        }
    }
}
