/*
 * Binds the shaders, constant buffers, textures and render states needed to draw one object with
 * metalness/roughness materials in Direct3D 11 through SharpDX. Once per frame,
 * OnApplyPerFrameSettings uploads camera data and packs the lights into either a small
 * directional-lights buffer or a larger positional-lights buffer, and that choice also selects the
 * pixel shader family. SetShadowMappingParameters can optionally supply one shadow-casting light
 * with its depth view and light view-projection. For each object, ApplyMaterial reads whichever
 * material interfaces the material implements and fills the per-object constants. It then picks
 * one of two vertex shaders and one of six pixel shaders from the shadow, directional-light and
 * environment-map flags, and binds everything at fixed slots. Shaders load lazily on first need,
 * or all at once through PreloadShaders, and stay cached in fields until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Color3 = SharpDX.Color3;
using Matrix = SharpDX.Matrix;
using Vector3 = SharpDX.Vector3;
using SharpDX.Direct3D;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// PhysicallyBasedRenderingEffect represents a shader effect that renders objects with physically based rendering materials.
    /// </summary>
    public class PhysicallyBasedRenderingEffect : Effect
    {
        // ReSharper disable FieldCanBeMadeReadOnly.Local
        // ReSharper disable UnassignedReadonlyField
        // ReSharper disable InconsistentNaming

        private static readonly object _loggerOwner;

        /// <summary>
        /// Get name of the shader.
        /// </summary>
        public const string EffectName = "PhysicallyBasedRenderingEffect";

        /// <summary>
        /// Length of the directional light array and the SizeConst used to marshal
        /// DirectionalLightsConstants.Lights, so the array allocated in PrepareResources has to
        /// keep exactly this length.
        /// </summary>
        private const int DirectionalLightsCount = 3; // also defined in shader
        /// <summary>
        /// Length of the positional light array allocated for LightPacker.LightsConstantBuffer in
        /// PrepareResources.
        /// </summary>
        private const int PositionalLightsCount = 16; // also defined in shader

        // Front vertex shader
        private SharedDXResourceWrapper<VertexShader> _vertexShader;
        /// <summary>
        /// Input layout returned by the same GetVertexShader call as _vertexShader; ApplyMaterial
        /// always binds the two together.
        /// </summary>
        private SharedDXResourceWrapper<InputLayout> _inputLayout;

        // Front vertex shader with shadow
        private SharedDXResourceWrapper<VertexShader> _shadowVertexShader;
        /// <summary>
        /// Layout that belongs to _shadowVertexShader, bound together with it whenever a shadow
        /// view is active.
        /// </summary>
        private SharedDXResourceWrapper<InputLayout> _shadowInputLayout;


        // Front pixel shaders
        private SharedDXResourceWrapper<PixelShader> _pixelShader;
        /// <summary>
        /// Each pixel shader field stays null until PreparePixelShader first needs that variant;
        /// the mapping from flags to field is the branch structure of that method.
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _pixelShaderEnvironmentMapping;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderDirectionalLights;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderDirectionalLightsEnvironmentMapping;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderShadow;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderShadowEnvironmentMapping;

        // Constant buffers

        private PerFrameCameraConstants _perFrameCameraValues;

        /// <summary>
        /// Bound at pixel shader slot 0 and refreshed once per frame from _perFrameCameraValues.
        /// </summary>
        private Buffer _cameraConstantBuffer;

        /// <summary>
        /// Used instead of the directional lights data when the frame's lights exceed simple
        /// lighting; its buffer goes to pixel shader slot 1.
        /// </summary>
        private LightPacker.LightsConstantBuffer _perLightsConstants;
        private Buffer _perLightsConstantBuffer;

        /// <summary>
        /// Passed by ref to CommonUtils.UpdateConstantBuffer together with _perLightsConstants;
        /// keeping it in a field lets whatever array the helper stores there be reused on later
        /// frames.
        /// </summary>
        private byte[] _perLightsConstantsAsByteArray;

        /// <summary>
        /// Filled only in frames with simple lighting; its buffer takes pixel shader slot 1 in
        /// place of the positional lights buffer.
        /// </summary>
        private DirectionalLightsConstants _perDirectionalLightsConstants;
        private Buffer _perDirectionalLightsConstantBuffer;

        /// <summary>
        /// Same by-ref scratch array role as _perLightsConstantsAsByteArray, for the directional
        /// lights buffer.
        /// </summary>
        private byte[] _perDirectionalLightsConstantsAsByteArray;
        
        /// <summary>
        /// CPU copy of the matrices last uploaded; its World field is compared with the next
        /// object's world matrix to skip uploads that would not change anything.
        /// </summary>
        private PerObjectMatrices _perObjectMatricesConstantsValue;
        private Buffer _perObjectMatricesConstantBuffer;

        /// <summary>
        /// Shared by all objects, so ApplyMaterial rewrites its flags and factors on every call and
        /// uploads the whole struct.
        /// </summary>
        private PerObjectConstants _perObjectConstantsValue;
        private Buffer _perObjectConstantBuffer;

        /// <summary>
        /// Element set used to create both vertex shaders, so the plain and shadow layouts describe
        /// the same vertex format.
        /// </summary>
        private InputElement[] _inputElements;

        // Holds true if identity matrices are set in the per object constant buffer
        private bool _matricesInitialized;

        /// <summary>
        /// Set per frame from LightPacker.ExceedsSimpleLighting; it selects both the lights buffer
        /// at pixel slot 1 and the pixel shader family.
        /// </summary>
        private bool _hasDirectionalLights;
        private bool _lightsUpdated;

        /// <summary>
        /// Light view-projection of the shadow light, multiplied into each object's WorldShadow; it
        /// is all zeros until SetShadowMappingParameters stores a value.
        /// </summary>
        private Matrix _wasCameraMatrix;
        private int _wasCameraFrameNumber;
        private RenderingContext _renderingContext;

        /// <summary>
        /// One black pixel bound in any texture slot the material leaves empty, paired with the
        /// wrap sampler in _emptySamplerState.
        /// </summary>
        private ShaderResourceView _emptyTextureShaderResourceView;
        private SamplerState _emptySamplerState;

        /// <summary>
        /// True while a shadow depth view is set; it switches ApplyMaterial to the shadow shaders,
        /// binds slot 3 buffers and moves the environment map from slot 6 to slot 7.
        /// </summary>
        private bool _hasShadowView;
        /// <summary>
        /// Index of the shadow light in the scene's light list, or -1 when the light is not found
        /// or there is no scene.
        /// </summary>
        private int _shadowLightIndex;
        private bool _shadowSettingsChanged;

        /// <summary>
        /// One-element array whose only entry is the current shadow light's depth view, bound at
        /// pixel slot 6.
        /// </summary>
        private ShaderResourceView[] _shadowDepthTextures;
        private SamplerState _shadowDepthTextureSampler;

        /// <summary>
        /// Allocated in PrepareShadowRelatedResources with one matrix and one light entry, then
        /// refilled by LightPacker.PackShadowLight.
        /// </summary>
        private LightPacker.ShadowLightsBuffer _shadowLightsConstants;
        private Buffer _shadowMatricesConstantBuffer;
        private byte[] _shadowLightsConstantsAsByteArray;

        private const string ShaderResourcesPrefix = "PBR.";

        private float _shadowThreshold;
        private float _shadowDepthBias;

        /// <summary>
        /// Threshold value to use for depth test when this effect is used to render shadow map -
        /// a pixel is filled only if shadow depth value (from the pixel shader) is GREATER or EQUAL than this ShadowThreshold value.
        /// <para>
        /// This is useful when we need to cut of the lower part of rendered objects to avoid rendering black "shadow part" under the objects;
        /// the value can be higher then 1 to cut of a larger part of visual object.</para>
        /// </summary>
        public float ShadowThreshold
        {
            // Read only in SetShadowMappingParameters, so a new value reaches the shader only when
            // that method is called again.
            get { return _shadowThreshold; }
            set { _shadowThreshold = value; }
        }

        /// <summary>
        /// Obsolete - use ShadowThreshold instead.
        /// </summary>
        [Obsolete("ShadowTreshold is obsolete because of a spelling mistake. Please use the ShadowThreshold instead.")]
        public float ShadowTreshold
        {
            get { return ShadowThreshold; }
            set { ShadowThreshold = value; }
        }

        /// <summary>
        /// ShadowTreshold does not allow to set a sub pixel value.
        /// To allow sub pixel shadow depth thresholds - which avoid some rendering artifacts where shadow depth buffer is to close to rendered geometry -
        /// we can specify the ShadowDepthBias.
        /// </summary>
        public float ShadowDepthBias
        {
            // Like ShadowThreshold, it is packed into the shadow buffer only by
            // SetShadowMappingParameters.
            get { return _shadowDepthBias; }
            set { _shadowDepthBias = value; }
        }

        /// <summary>
        /// Requirement reported to the engine; the vertex shaders themselves are built from the
        /// Tangent_Slot1 element set in PrepareVertexShader.
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType { get { return InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate | InputLayoutType.Tangent; } }

        /// <summary>
        /// Creates a new instance of PhysicallyBasedRenderingEffect.
        /// </summary>
        public PhysicallyBasedRenderingEffect()
            : base(EffectName)
        {
        }

        /// <summary>
        /// Creates at most once each the plain or the shadow vertex shader with its input layout;
        /// the two pairs are cached separately, so turning shadows on and off does not reload
        /// anything.
        /// </summary>
        private void PrepareVertexShader(DXDevice dxDevice, bool hasShadow)
        {
            if ((hasShadow && _shadowVertexShader != null) || (!hasShadow && _vertexShader != null))
                return; // vertex shader is already initialized

            // Both variants share this layout, which reads tangents through Tangent_Slot1.
            const InputLayoutType vertexPositionNormalTextureTangentLayoutType = InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate | InputLayoutType.Tangent_Slot1;

            // Get layout
            _inputElements = InputElementFactory.GetInputElementsArray(vertexPositionNormalTextureTangentLayoutType); // physically based shader uses tangents with Tangent_Slot1

            // Get VS
            if (hasShadow)
                _shadowVertexShader = dxDevice.EffectsManager.GetVertexShader("PBR.PBRShader-Shadow.vs", _inputElements, out _shadowInputLayout, true);
            else
                _vertexShader = dxDevice.EffectsManager.GetVertexShader("PBR.PBRShader.vs", _inputElements, out _inputLayout, true);
        }

        /// <summary>
        /// Loads only the variant that matches the flags, and only if it is not cached yet. A
        /// shadow overrides directional lights: with hasShadow the directional-lights flag is
        /// ignored, which leaves six variants instead of eight. Example: hasDirectionalLights=true,
        /// hasEnvironmentMap=true and hasShadow=false load
        /// PBRShader-DirectionalLights-EnvironmentMap.ps.
        /// </summary>
        private void PreparePixelShader(DXDevice dxDevice, bool hasDirectionalLights, bool hasEnvironmentMap, bool hasShadow)
        {
            if (hasShadow)
            {
                if (hasEnvironmentMap)
                {
                    if (_pixelShaderShadowEnvironmentMapping == null)
                        _pixelShaderShadowEnvironmentMapping = dxDevice.EffectsManager.GetPixelShader("PBR.PBRShader-Shadow-EnvironmentMap.ps", true);
                }
                else
                {
                    if (_pixelShaderShadow == null)
                        _pixelShaderShadow = dxDevice.EffectsManager.GetPixelShader("PBR.PBRShader-Shadow.ps", true);
                }
            }
            else if (hasDirectionalLights)
            {
                if (hasEnvironmentMap)
                {
                    if (_pixelShaderDirectionalLightsEnvironmentMapping == null)
                        _pixelShaderDirectionalLightsEnvironmentMapping = dxDevice.EffectsManager.GetPixelShader("PBR.PBRShader-DirectionalLights-EnvironmentMap.ps", true);
                }
                else
                {
                    if (_pixelShaderDirectionalLights == null)
                        _pixelShaderDirectionalLights = dxDevice.EffectsManager.GetPixelShader("PBR.PBRShader-DirectionalLights.ps", true);
                }
            }
            else if (hasEnvironmentMap)
            {
                if (_pixelShaderEnvironmentMapping == null)
                    _pixelShaderEnvironmentMapping = dxDevice.EffectsManager.GetPixelShader("PBR.PBRShader-EnvironmentMap.ps", true);
            }
            else
            {
                if (_pixelShader == null)
                    _pixelShader = dxDevice.EffectsManager.GetPixelShader("PBR.PBRShader.ps", true);
            }
        }

        /// <summary>
        /// Allocates the CPU-side structs and the five GPU constant buffers used every frame, while
        /// the shadow buffer is created lazily elsewhere. It reads parentDXDevice, so the effect
        /// must already be attached to a device.
        /// </summary>
        private void PrepareResources()
        {
            _perFrameCameraValues = new PerFrameCameraConstants();

            _cameraConstantBuffer = parentDXDevice.CreateConstantBuffer(PerFrameCameraConstants.SizeInBytes, "PBR_PerFrameCameraConstantsBuffer");

            _perLightsConstants = new LightPacker.LightsConstantBuffer();
            _perLightsConstants.Lights = new LightPacker.LightData[PositionalLightsCount];

            _perLightsConstantBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.LightsConstantBuffer.SizeInBytes, "PBR_PerFrameLightsConstantBuffer");

            _perDirectionalLightsConstants = new DirectionalLightsConstants();
            _perDirectionalLightsConstants.Lights = new LightPacker.LightData[DirectionalLightsCount];

            _perDirectionalLightsConstantBuffer = parentDXDevice.CreateConstantBuffer(DirectionalLightsConstants.SizeInBytes, "PBR_PerFrameDirectionalLightsConstantBuffer");

            _perObjectMatricesConstantsValue = new PerObjectMatrices();

            _perObjectMatricesConstantBuffer = parentDXDevice.CreateConstantBuffer(PerObjectMatrices.SizeInBytes, "PBR_PerObjectMatricesConstantBuffer");

            // These defaults matter only before the first ApplyMaterial, because every call
            // overwrites BaseColor, Roughness, Metalness and AmbientOcclusion on both material
            // paths.
            _perObjectConstantsValue = new PerObjectConstants()
            {
                BaseColor = Color4.White,
                Roughness = 1,
                Metalness = 1,
                AmbientOcclusion = 1
            };

            _perObjectConstantBuffer = parentDXDevice.CreateConstantBuffer(PerObjectConstants.SizeInBytes, "PBR_PerObjectConstantBuffer");
        }

        /// <summary>
        /// The IsInitialized guard keeps a repeated call from allocating a second set of buffers.
        /// The fallback sampler comes from the device's CommonStates, and Dispose releases the
        /// one-pixel texture but not this sampler.
        /// </summary>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized)
                return;
            
            PrepareResources();

            _emptyTextureShaderResourceView = TextureLoader.CreateOnePixelTexture(dxDevice.Device, Color4.Black, Format.B8G8R8A8_UNorm);
            _emptySamplerState = dxDevice.CommonStates.WrapSampler;
        }



        /// <summary>
        /// Fills and binds everything one draw needs: per-object matrices, material constants,
        /// textures and samplers, blend, depth and rasterizer states, and shaders. It reads
        /// _renderingContext and the lighting and shadow flags, so OnApplyPerFrameSettings, and
        /// SetShadowMappingParameters if shadows are used, must run before it in the current frame.
        /// </summary>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            var context = _renderingContext.DeviceContext;
            var contextStatesManager = _renderingContext.ContextStatesManager;

            //
            // Update Constant buffer
            //
            bool objectConstantsUpdated = false;

            // Consecutive identity objects share one upload; the identity set is written once and
            // reused until a non-identity object or a per-frame or shadow reset clears
            // _matricesInitialized.
            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                if (!_matricesInitialized)
                {
                    _perObjectMatricesConstantsValue.World = Matrix.Identity;
                    _perObjectMatricesConstantsValue.WorldInverseTranspose = Matrix.Identity;
                    // With World equal to identity, World times the light view-projection is
                    // simply the light view-projection.
                    _perObjectMatricesConstantsValue.WorldShadow = _wasCameraMatrix;

                    _matricesInitialized = true;

                    objectConstantsUpdated = true;
                }
            }
            else
            {
                // Uploads when this world matrix differs from the last one written or when the
                // buffer currently holds the identity set. Per-frame and shadow updates set World
                // to Matrix.Zero, so the first non-identity object after them fails the comparison
                // and refreshes WorldShadow.
                if (!CommonUtils.CompareMatricesFast(ref _perObjectMatricesConstantsValue.World, ref renderableGeometry.WorldMatrix) ||
                    _matricesInitialized)
                {
                    _perObjectMatricesConstantsValue.World = renderableGeometry.WorldMatrix;
                    _perObjectMatricesConstantsValue.WorldInverseTranspose = renderableGeometry.WorldInverseTransposeMatrix;
                    // SharpDX uses row vectors, so World * LightViewProjection takes object space
                    // straight into the shadow light's clip space.
                    _perObjectMatricesConstantsValue.WorldShadow = renderableGeometry.WorldMatrix * _wasCameraMatrix;

                    objectConstantsUpdated = true;
                }

                // Cleared so that the next identity object writes the identity matrices again over
                // this object's values.
                _matricesInitialized = false;
            }

            if (objectConstantsUpdated)
                context.UpdateSubresource(ref _perObjectMatricesConstantsValue, _perObjectMatricesConstantBuffer);


            // Every slot starts with the one-pixel black texture and the wrap sampler and is
            // replaced only by maps the material provides.
            ShaderResourceView diffuseTexture = _emptyTextureShaderResourceView;
            ShaderResourceView metalnessTexture = _emptyTextureShaderResourceView;
            ShaderResourceView roughnessTexture = _emptyTextureShaderResourceView;
            ShaderResourceView normalTexture = _emptyTextureShaderResourceView;
            ShaderResourceView ambientOcclusionTexture = _emptyTextureShaderResourceView;
            ShaderResourceView environmentTexture = _emptyTextureShaderResourceView;
            ShaderResourceView emissiveTexture = _emptyTextureShaderResourceView;

            SamplerState diffuseTextureSampler = _emptySamplerState;
            SamplerState metalnessTextureSampler = _emptySamplerState;
            SamplerState roughnessTextureSampler = _emptySamplerState;
            SamplerState normalTextureSampler = _emptySamplerState;
            SamplerState ambientOcclusionTextureSampler = _emptySamplerState;
            SamplerState environmentTextureSampler = _emptySamplerState;
            SamplerState emissiveTextureSampler = _emptySamplerState;


            // Reset on every call because the struct is shared, so a flag from the previous object
            // cannot carry over to this one.
            _perObjectConstantsValue.HasBaseColorMap = 0;
            _perObjectConstantsValue.HasMetalnessMap = 0;
            _perObjectConstantsValue.HasRoughnessMap = 0;
            _perObjectConstantsValue.HasAmbientOcclusionMap = 0;
            _perObjectConstantsValue.HasNormalMap = 0;
            _perObjectConstantsValue.HasEmissiveMap = 0;
            _perObjectConstantsValue.HasEnvironmentMap = 0;
            _perObjectConstantsValue.HasOcclusionRoughnessMetalnessMap = 0;

            BlendState blendState;

            // If material is IMultiMapMaterial, then we can directly map maps into shader settings
            var multiMapMaterial = material as IMultiMapMaterial;
            // The loop does not stop at a match, so when a type appears twice the later entry
            // wins. A map whose view or sampler is null still sets its flag but binds the
            // fallback.
            if (multiMapMaterial != null && multiMapMaterial.TextureMaps != null)
            {
                for (int i = 0; i < multiMapMaterial.TextureMaps.Count; i++)
                {
                    var textureMap = multiMapMaterial.TextureMaps[i];

                    TextureMapTypes textureMapType = textureMap.MapType;

                    var mapShaderResourceView = textureMap.ShaderResourceView ?? _emptyTextureShaderResourceView;
                    var mapSamplerState = textureMap.SamplerState ?? _emptySamplerState;



                    // BaseColor, Albedo and DiffuseColor are treated as one map type bound at slot
                    // 0.
                    if (textureMapType == TextureMapTypes.BaseColor ||
                        textureMapType == TextureMapTypes.Albedo ||
                        textureMapType == TextureMapTypes.DiffuseColor)
                    {
                        diffuseTexture = mapShaderResourceView;
                        diffuseTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasBaseColorMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.Metalness)
                    {
                        metalnessTexture = mapShaderResourceView;
                        metalnessTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasMetalnessMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.Roughness)
                    {
                        roughnessTexture = mapShaderResourceView;
                        roughnessTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasRoughnessMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.AmbientOcclusion)
                    {
                        ambientOcclusionTexture = mapShaderResourceView;
                        ambientOcclusionTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasAmbientOcclusionMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.NormalMap)
                    {
                        normalTexture = mapShaderResourceView;
                        normalTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasNormalMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.Emissive)
                    {
                        emissiveTexture = mapShaderResourceView;
                        emissiveTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasEmissiveMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.EnvironmentCubeMap)
                    {
                        environmentTexture = mapShaderResourceView;
                        environmentTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasEnvironmentMap = 1;

                        // Stored in the per-object constants; it is written only here, so it keeps
                        // its last value for objects without an environment map.
                        _perObjectConstantsValue.MipLevels = mapShaderResourceView.Description.TextureCube.MipLevels;
                    }
                    else if (textureMapType == TextureMapTypes.OcclusionRoughnessMetalness)
                    {
                        // The packed map takes the metalness slot, but only
                        // HasOcclusionRoughnessMetalnessMap is set for it and HasMetalnessMap
                        // stays 0.
                        metalnessTexture = mapShaderResourceView; // metalness texture contains also metalness and occlusion data
                        metalnessTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasOcclusionRoughnessMetalnessMap = 1;
                    }
                    else if (textureMapType == TextureMapTypes.RoughnessMetalness || textureMapType == TextureMapTypes.MetalnessRoughness)
                    {
                        // Not yet supported
                        metalnessTexture = mapShaderResourceView; // metalness texture contains also metalness and occlusion data
                        // Bound exactly like an OcclusionRoughnessMetalness map, and the warning
                        // is logged on every ApplyMaterial call that meets such a map.
                        metalnessTextureSampler = mapSamplerState;
                        _perObjectConstantsValue.HasOcclusionRoughnessMetalnessMap = 1;

                        DXEngineLogger.WarnWithId(_loggerOwner, Id, "MetalnessRoughness and RoughnessMetalness map types are not supported by the PBR shader. Convert that map to OcclusionRoughnessMetalness map.");
                    }
                    else if (textureMapType == TextureMapTypes.Glossiness)
                    {
                        // Throwing here ends ApplyMaterial before any state, texture or shader is
                        // bound for this object.
                        throw new Exception("Glossiness texture is not supported in PBR shader. Please convert it into Roughness texture with inverting the colors.");
                    }
                }

                // The material's own blend state is used, and if it is null the transparency-based
                // choice below fills it in.
                blendState = multiMapMaterial.BlendState;
            }
            else
            {
                // If not, try to get at least diffuse texture
                var diffuseTextureMaterial = material as IDiffuseTextureMaterial;
                // Only the first diffuse texture and the first sampler are used; a missing or
                // empty sampler array falls back to the wrap sampler.
                if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures.Length > 0)
                {
                    // currently we use only the first diffuse map
                    diffuseTexture = diffuseTextureMaterial.DiffuseTextures[0];

                    if (diffuseTextureMaterial.SamplerStates != null && diffuseTextureMaterial.SamplerStates.Length > 0)
                        diffuseTextureSampler = diffuseTextureMaterial.SamplerStates[0];
                    else
                        diffuseTextureSampler = _emptySamplerState;

                    _perObjectConstantsValue.HasBaseColorMap = 1;
                }

                blendState = null;
            }



            // If no ambient occlusion is defined, try to get it from the environment ssao shadow map
            if (_perObjectConstantsValue.HasAmbientOcclusionMap == 0)
            {
                var ssaoShadowMapShaderResourceView = _renderingContext.DXScene.SSAOShadowMapShaderResourceView;
                if (ssaoShadowMapShaderResourceView != null)
                {
                    ambientOcclusionTexture = ssaoShadowMapShaderResourceView;
                    ambientOcclusionTextureSampler = _renderingContext.DXDevice.CommonStates.LinearClampSampler;
                    _perObjectConstantsValue.HasAmbientOcclusionMap = 1;
                }
            }


            // Try to get other materials settings directly from the materials
            var physicallyBasedMaterial = material as IPhysicallyBasedMaterial;
            // PBR materials give all four factors directly, while other materials have them
            // derived in the else branch.
            if (physicallyBasedMaterial != null)
            {
                _perObjectConstantsValue.BaseColor = physicallyBasedMaterial.BaseColor;
                _perObjectConstantsValue.Metalness = physicallyBasedMaterial.Metalness;
                _perObjectConstantsValue.Roughness = physicallyBasedMaterial.Roughness;
                _perObjectConstantsValue.AmbientOcclusion = physicallyBasedMaterial.AmbientOcclusionFactor;
            }
            else
            {
                var diffuseMaterial = material as IDiffuseMaterial;
                if (diffuseMaterial != null)
                {
                    _perObjectConstantsValue.BaseColor = new Color4(diffuseMaterial.DiffuseColor, diffuseMaterial.Alpha);
                }
                else
                {
                    // With no colour interface, a material with a base colour map gets white and
                    // one without gets black.
                    _perObjectConstantsValue.BaseColor = _perObjectConstantsValue.HasBaseColorMap != 0
                                                         ? Color4.White
                                                         : Color4.Black;
                }


                var specularMaterial = material as ISpecularMaterial;
                if (specularMaterial != null && specularMaterial.HasSpecularColor)
                {
                    float specularPower = specularMaterial.SpecularPower;

                    specularPower = Math.Max(specularPower, 0);

                    // Maps specular power p to roughness: p=0 gives sqrt(2/2)=1, p=16 gives
                    // sqrt(2/18)≈0.33 and p=62 gives sqrt(2/64)≈0.18. Because negative powers are
                    // clamped to 0 just above, the result stays in (0, 1].
                    _perObjectConstantsValue.Roughness = (float) Math.Sqrt(2.0/(2.0 + specularPower));
                }
                else
                {
                    _perObjectConstantsValue.Roughness = 1;
                }

                // Without PBR factors, metalness and ambient occlusion are 1 only when a matching
                // map (or the SSAO map) is bound, and 0 otherwise.
                _perObjectConstantsValue.Metalness = (_perObjectConstantsValue.HasMetalnessMap == 0) ? 0 : 1;
                _perObjectConstantsValue.AmbientOcclusion = (_perObjectConstantsValue.HasAmbientOcclusionMap == 0) ? 0 : 1;
            }


            // EmissiveMaterial is not a part of PhysicallyBasedMaterial
            var emissiveMaterial = material as IEmissiveMaterial;
            // Any material that does not implement IEmissiveMaterial gets a black emissive colour.
            Color3 emissiveColor = (emissiveMaterial != null) ? emissiveMaterial.EmissiveColor : SharpDX.Color3.Black;

            _perObjectConstantsValue.EmissiveColor = emissiveColor;


            var twoSidedMaterial = material as ITwoSidedMaterial;
            bool isTwoSidedMaterial = twoSidedMaterial != null && twoSidedMaterial.IsTwoSided;
            // Written as 0 or 1 into a 4-byte slot of the constant struct.
            _perObjectConstantsValue.IsTwoSided = (byte)(isTwoSidedMaterial ? 1 : 0);


            // -1 only for a back-face material that is not two-sided; every other case gets 1.
            _perObjectConstantsValue.BackFaceSign = (renderableGeometry.IsBackFaceMaterial && !isTwoSidedMaterial) ? -1 : 1;

            context.UpdateSubresource(ref _perObjectConstantsValue, _perObjectConstantBuffer);

            var transparentMaterial = material as ITransparentMaterial;
            // Transparent materials default to premultiplied alpha blending and the transparent
            // depth-stencil state, and all others to opaque.
            bool hasTransparency = (transparentMaterial != null) ? transparentMaterial.HasTransparency : false;

            if (blendState == null)
                blendState = hasTransparency ? _renderingContext.CommonStates.PremultipliedAlphaBlend : _renderingContext.CommonStates.Opaque;




            //
            // Update context
            //

            // Set rendering states
            contextStatesManager.BlendState = blendState;

            if (hasTransparency)
                contextStatesManager.DepthStencilState = _renderingContext.CommonStates.DefaultTransparentDepthStencilState;
            else
                contextStatesManager.DepthStencilState = _renderingContext.CommonStates.DefaultOpaqueDepthStencilState;


            // For back-face materials the winding flips, so the culling below removes the other
            // side. Example: the front is counter-clockwise on a back-face material, so
            // isFrontCounterClockwise becomes false and CullCounterClockwise discards the
            // triangles the front material draws.
            bool isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;

            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCounterClockwise = !isFrontCounterClockwise;

            RasterizerState rasterizerState;
            if (isTwoSidedMaterial)
                rasterizerState = parentDXDevice.CommonStates.CullNone;
            else
                rasterizerState = isFrontCounterClockwise ? parentDXDevice.CommonStates.CullClockwise : parentDXDevice.CommonStates.CullCounterClockwise;

            // Compared first so the rasterizer state changes only when it differs from the one
            // currently set.
            if (contextStatesManager.RasterizerState != rasterizerState)
                contextStatesManager.SetRasterizerState(rasterizerState, isFrontCounterClockwise);


            // Shaders are prepared here because the pixel variant depends on HasEnvironmentMap,
            // known only after the material has been read.
            PrepareVertexShader(_renderingContext.DXDevice, _hasShadowView);
            PreparePixelShader(_renderingContext.DXDevice, _hasDirectionalLights, _perObjectConstantsValue.HasEnvironmentMap == 1, _hasShadowView);



            // Only worldViewMatrix is updated here - each object has its own matrix
            contextStatesManager.SetVertexShaderConstantBuffer(_perObjectMatricesConstantBuffer, 2);


            // With shadows, the shadow buffer also goes to vertex slot 3, and the shadow vertex
            // shader with its own layout replaces the plain one.
            if (_hasShadowView)
            {
                contextStatesManager.SetVertexShaderConstantBuffer(_shadowMatricesConstantBuffer, 3);

                contextStatesManager.InputLayout = _shadowInputLayout.Resource;
                contextStatesManager.SetVertexShader(_shadowVertexShader.Resource);
            }
            else
            {
                contextStatesManager.InputLayout = _inputLayout.Resource;
                contextStatesManager.SetVertexShader(_vertexShader.Resource);
            }


            // Pixel constant buffer slots are 0 for the camera, 1 for the lights, 2 for the
            // per-object material and 3 for the shadow light when shadows are on.
            contextStatesManager.SetPixelShaderConstantBuffer(_cameraConstantBuffer, 0);
            contextStatesManager.SetPixelShaderConstantBuffer(_hasDirectionalLights ? _perDirectionalLightsConstantBuffer : _perLightsConstantBuffer, 1); // see PreparePixelShader for _hasDirectionalLights
            contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantBuffer, 2);



            // Texture and sampler slots 0 to 5 pair one to one: base colour, metalness or packed
            // ORM, roughness, ambient occlusion, normal and emissive.
            contextStatesManager.SetPixelShaderResource(diffuseTexture, 0);
            contextStatesManager.SetPixelShaderResource(metalnessTexture, 1);
            contextStatesManager.SetPixelShaderResource(roughnessTexture, 2);
            contextStatesManager.SetPixelShaderResource(ambientOcclusionTexture, 3);
            contextStatesManager.SetPixelShaderResource(normalTexture, 4);
            contextStatesManager.SetPixelShaderResource(emissiveTexture, 5);

            contextStatesManager.SetSamplerState(diffuseTextureSampler, 0);
            contextStatesManager.SetSamplerState(metalnessTextureSampler, 1);
            contextStatesManager.SetSamplerState(roughnessTextureSampler, 2);
            contextStatesManager.SetSamplerState(ambientOcclusionTextureSampler, 3);
            contextStatesManager.SetSamplerState(normalTextureSampler, 4);
            contextStatesManager.SetSamplerState(emissiveTextureSampler, 5);

            if (_hasShadowView)
            {
                // Only the first shadow depth view is bound, at slot 6, with the border-addressed
                // shadow sampler.
                contextStatesManager.SetPixelShaderResource(_shadowDepthTextures[0], 6);
                contextStatesManager.SetSamplerState(_shadowDepthTextureSampler, 6);
                contextStatesManager.SetPixelShaderConstantBuffer(_shadowMatricesConstantBuffer, 3);
            }

            if (_perObjectConstantsValue.HasEnvironmentMap == 1)
            {
                // The environment map follows the shadow map: slot 7 when the shadow map takes
                // slot 6, and slot 6 otherwise.
                contextStatesManager.SetPixelShaderResource(environmentTexture, _hasShadowView ? 7 : 6);
                contextStatesManager.SetSamplerState(environmentTextureSampler, _hasShadowView ? 7 : 6);

                // This selection mirrors the branches of PreparePixelShader, which has just loaded
                // the variant used here.
                if (_hasShadowView)
                {
                    contextStatesManager.SetPixelShader(_pixelShaderShadowEnvironmentMapping.Resource);
                }
                else if (_hasDirectionalLights)
                {
                    contextStatesManager.SetPixelShader(_pixelShaderDirectionalLightsEnvironmentMapping.Resource);
                }
                else
                {
                    contextStatesManager.SetPixelShader(_pixelShaderEnvironmentMapping.Resource);
                }
            }
            else if (_hasShadowView)
            {
                contextStatesManager.SetPixelShader(_pixelShaderShadow.Resource);
            }
            else
            {
                if (_hasDirectionalLights)
                    contextStatesManager.SetPixelShader(_pixelShaderDirectionalLights.Resource);
                else
                    contextStatesManager.SetPixelShader(_pixelShader.Resource);
            }

            // No geometry shader
            contextStatesManager.SetGeometryShader(null);
        }

        /// <summary>
        /// Sets the camera constant buffer and the lights constant buffer. When the scene has only up to 3 directional lights (and ambient lights),
        /// the directional lights buffer and the directional lights pixel shaders are used; otherwise all lights are packed into the positional lights buffer.
        /// </summary>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // Kept for ApplyMaterial, which reads the device context, common states, scene and
            // device from it.
            _renderingContext = renderingContext;

            var context = renderingContext.DeviceContext;

            _perFrameCameraValues.ViewProjection = camera.GetViewProjection();
            _perFrameCameraValues.CameraPosition = camera.GetCameraPosition();

            context.UpdateSubresource(ref _perFrameCameraValues, _cameraConstantBuffer);


            // With simple lighting, ambient lights are summed into one colour and the directional
            // lights go into the three-entry array; otherwise every light goes through
            // PackLightBuffer into the positional buffer.
            _hasDirectionalLights = !LightPacker.ExceedsSimpleLighting(lights, null);

            if (_hasDirectionalLights)
            {
                _perDirectionalLightsConstants.AmbientColor = LightPacker.SumAmbientColor(lights);

                // Clearing first means that when a frame has fewer than three directional lights,
                // the unused entries are zero and not the previous frame's lights.
                Array.Clear(_perDirectionalLightsConstants.Lights, 0, _perDirectionalLightsConstants.Lights.Length);
                LightPacker.PackDirectionalLights(lights, _perDirectionalLightsConstants.Lights, 0);

                CommonUtils.UpdateConstantBuffer(context, _perDirectionalLightsConstants, ref _perDirectionalLightsConstantsAsByteArray, _perDirectionalLightsConstantBuffer);
            }
            else
            {
                LightPacker.PackLightBuffer(lights, ref _perLightsConstants);

                CommonUtils.UpdateConstantBuffer(context, _perLightsConstants, ref _perLightsConstantsAsByteArray, _perLightsConstantBuffer);
            }

            _lightsUpdated = true;

            // The shadow matrix may have changed, so the per object matrices are uploaded again for the first object
            _matricesInitialized = false;
            // Matrix.Zero makes the next non-identity world matrix compare as changed, and
            // resetting _matricesInitialized does the same for identity objects.
            _perObjectMatricesConstantsValue.World = Matrix.Zero;
        }

        /// <summary>
        /// Sets the data of the light that casts the shadow; only the first ShadowLightData is used (null or an empty array disables shadows).
        /// ShadowThreshold and ShadowDepthBias must be set before calling this method.
        /// </summary>
        public void SetShadowMappingParameters(ShadowLightData[] shadowLightsData, RenderingContext renderingContext)
        {
            // Any missing piece disables shadows, and _shadowSettingsChanged then becomes true
            // only if shadows were on before.
            if (shadowLightsData == null || shadowLightsData.Length == 0 || shadowLightsData[0] == null || shadowLightsData[0].ShadowDepthView == null)
            {
                _shadowSettingsChanged = _hasShadowView;
                _hasShadowView = false;
                return;
            }

            // The shadow buffer and sampler are created only on the first call that enables
            // shadows.
            PrepareShadowRelatedResources();

            var shadowLightData = shadowLightsData[0];

            _wasCameraMatrix = shadowLightData.LightViewProjection;
            _wasCameraFrameNumber = renderingContext.FrameNumber;

            // IndexOf returns -1 when the shadow light is not in the scene's light list, and -1 is
            // also used when there is no DXScene.
            _shadowLightIndex = renderingContext.DXScene != null ? renderingContext.DXScene.Lights.IndexOf(shadowLightData.ShadowLight) : -1;

            // The packed light, threshold and bias are uploaded right away to the buffer that
            // ApplyMaterial binds at vertex and pixel slot 3.
            LightPacker.PackShadowLight(shadowLightData, ShadowThreshold, ShadowDepthBias, ref _shadowLightsConstants);

            CommonUtils.UpdateConstantBuffer(renderingContext.DeviceContext, _shadowLightsConstants, ref _shadowLightsConstantsAsByteArray, _shadowMatricesConstantBuffer);

            // Allocated once and reused, and only element 0 is ever written.
            if (_shadowDepthTextures == null)
                _shadowDepthTextures = new ShaderResourceView[1];

            _shadowDepthTextures[0] = shadowLightData.ShadowDepthView;

            _hasShadowView = true;
            _shadowSettingsChanged = true;

            // WorldShadow matrices must be calculated again with the new shadow matrix
            _matricesInitialized = false;
            _perObjectMatricesConstantsValue.World = Matrix.Zero;
        }

        /// <summary>
        /// The existing shadow buffer shows that the struct, buffer and sampler were already
        /// created, so later calls return at once.
        /// </summary>
        private void PrepareShadowRelatedResources()
        {
            if (_shadowMatricesConstantBuffer != null)
                return;

            _shadowLightsConstants = new LightPacker.ShadowLightsBuffer();
            _shadowLightsConstants.ShadowWVPs = new Matrix[1];
            _shadowLightsConstants.ShadowLights = new LightPacker.LightData[1];

            _shadowMatricesConstantBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.ShadowLightsBuffer.SizeInBytes, "PBR_ShadowLightsConstantBuffer");
            
            // Border addressing with a black border makes lookups outside the shadow map return
            // zero, and MaximumLod 0 limits sampling to the top mip level. Anisotropic is not a
            // comparison filter, so Comparison.Never has no effect and plain depth values are
            // read.
            var samplerStateDescription = new SamplerStateDescription()
            {
                Filter = Filter.Anisotropic,
                AddressU = TextureAddressMode.Border,
                AddressV = TextureAddressMode.Border,
                AddressW = TextureAddressMode.Border,
                MipLodBias = 0,
                MinimumLod = 0,
                MaximumLod = 0,
                ComparisonFunction = Comparison.Never,
                BorderColor = Color4.Black,
                MaximumAnisotropy = 16
            };

            _shadowDepthTextureSampler = new SamplerState(parentDXDevice.Device, samplerStateDescription);
        }


        /// <summary>
        /// Loads both vertex shaders and all six pixel shader variants up front, and does nothing
        /// while the effect has no device.
        /// </summary>
        public override void PreloadShaders()
        {
            if (ParentDXDevice != null)
            {
                PrepareVertexShader(ParentDXDevice, false);
                PrepareVertexShader(ParentDXDevice, true);
                PreparePixelShader(ParentDXDevice, false, false, false);
                PreparePixelShader(ParentDXDevice, false, true, false);
                PreparePixelShader(ParentDXDevice, true, false, false);
                PreparePixelShader(ParentDXDevice, true, true, false);
                PreparePixelShader(ParentDXDevice, false, false, true);
                PreparePixelShader(ParentDXDevice, false, true, true);
            }
        }

        /// <summary>
        /// Releases the shaders, layouts, constant buffers, the one-pixel texture and the shadow
        /// sampler; the shared wrap sampler and the shadow depth views are not released here.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_shadowDepthTextureSampler", Justification = "_shadowDepthTextureSampler is disposed by DisposeAndNullify but analyser cannot detect that")]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeHelper.DisposeAndNullify(ref _vertexShader);
                DisposeHelper.DisposeAndNullify(ref _inputLayout);
                DisposeHelper.DisposeAndNullify(ref _shadowVertexShader);
                DisposeHelper.DisposeAndNullify(ref _shadowInputLayout);
                DisposeHelper.DisposeAndNullify(ref _pixelShader);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderDirectionalLights);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderEnvironmentMapping);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderDirectionalLightsEnvironmentMapping);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderShadow);
                DisposeHelper.DisposeAndNullify(ref _pixelShaderShadowEnvironmentMapping);

                DisposeHelper.DisposeAndNullify(ref _cameraConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _perLightsConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _perDirectionalLightsConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _perObjectMatricesConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _perObjectConstantBuffer);
                DisposeHelper.DisposeAndNullify(ref _shadowMatricesConstantBuffer);

                DisposeHelper.DisposeAndNullify(ref _emptyTextureShaderResourceView);
                DisposeHelper.DisposeAndNullify(ref _shadowDepthTextureSampler);
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A class marshaled with explicit offsets: the 12-byte ambient colour is followed by the
        /// lights at offset 16, the next 16-byte boundary, and the size is fixed at 256 bytes, a
        /// multiple of 16 as Direct3D constant buffers require.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = DirectionalLightsConstants.SizeInBytes)]
        [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", MessageId = "Lights")]
        private class DirectionalLightsConstants
        {
            [FieldOffset(0)]
            public Color3 AmbientColor;
            /// <summary>
            /// ByValArray with SizeConst lays DirectionalLightsCount entries inline in the
            /// marshaled bytes, so the managed array must hold that many entries.
            /// </summary>
            [FieldOffset(16)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DirectionalLightsCount)]
            public LightPacker.LightData[] Lights;

            public const int SizeInBytes = 256;
        }

        // Per frame buffers
        [StructLayout(LayoutKind.Explicit, Size = PerFrameCameraConstants.SizeInBytes)]
        internal struct PerFrameCameraConstants
        {
            /// <summary>
            /// 80 bytes: the 64-byte matrix, the 12-byte camera position and 4 bytes of padding
            /// that round the size up to a multiple of 16.
            /// </summary>
            [FieldOffset(0)]
            public Matrix ViewProjection;

            [FieldOffset(64)]
            public Vector3 CameraPosition;
            [FieldOffset(76)]
            private float Padding;

            public const int SizeInBytes = 80;
        }

        // Per object buffers
        [StructLayout(LayoutKind.Explicit, Size = PerObjectMatrices.SizeInBytes)]
        private struct PerObjectMatrices
        {
            /// <summary>
            /// Three 64-byte matrices, 192 bytes in all, bound at vertex slot 2.
            /// </summary>
            [FieldOffset(0)]
            public Matrix World;
            [FieldOffset(64)]
            public Matrix WorldInverseTranspose;
            [FieldOffset(128)]
            public Matrix WorldShadow;

            public const int SizeInBytes = 192;
        }

        [StructLayout(LayoutKind.Explicit, Size = PerObjectConstants.SizeInBytes)]
        private struct PerObjectConstants
        {
            /// <summary>
            /// 96 bytes in six 16-byte rows. Each byte flag gets its own 4-byte slot whose other
            /// three bytes are never written and stay zero, so a slot reads as 0 or 1 as a
            /// little-endian 32-bit value.
            /// </summary>
            [FieldOffset(0)]
            public Color4 BaseColor;

            [FieldOffset(16)]
            public float Metalness;
            [FieldOffset(20)]
            public float Roughness;
            [FieldOffset(24)]
            public float AmbientOcclusion;
            [FieldOffset(28)]
            public int MipLevels;

            [FieldOffset(32)]
            public Color3 EmissiveColor;
            /// <summary>
            /// Either +1 or -1, as chosen in ApplyMaterial from the back-face and two-sided
            /// settings.
            /// </summary>
            [FieldOffset(44)]
            public float BackFaceSign;

            [FieldOffset(48)]
            public byte IsTwoSided;
            [FieldOffset(52)]
            public byte HasBaseColorMap;
            [FieldOffset(56)]
            public byte HasMetalnessMap;
            [FieldOffset(60)]
            public byte HasRoughnessMap;

            [FieldOffset(64)]
            public byte HasAmbientOcclusionMap;
            [FieldOffset(68)]
            public byte HasNormalMap;
            [FieldOffset(72)]
            public byte HasEmissiveMap;
            [FieldOffset(76)]
            public byte HasEnvironmentMap;

            [FieldOffset(80)]
            public byte HasOcclusionRoughnessMetalnessMap;
            /// <summary>
            /// Reserved and the two padding floats take the layout from 84 to the full 96 bytes.
            /// </summary>
            [FieldOffset(84)]
            public byte Reserved;
            [FieldOffset(88)]
            private float Padding1;
            [FieldOffset(92)]
            private float Padding2;

            public const int SizeInBytes = 96;
        }
    }
}
