/*
 * Renders geometry lit by directional lights in Direct3D 11, choosing among four vertex/pixel
 * shader sets: per-vertex or per-pixel lighting, each with or without a diffuse texture.
 * OnInitializeResources creates three constant buffers: camera and lights per frame, and material
 * plus world matrices per object. The shaders are fetched lazily from the device's EffectsManager.
 * ApplyPerFrameSettings must run first in each frame: it stores the rendering context, fills the
 * internal per-frame buffers and invalidates the cached per-object state. ApplyMaterial is then
 * called for each object. It compares material values against a CPU copy of the per-object buffer,
 * caches "unchanged" bits in the geometry's MaterialFlags, uploads only when something differs,
 * and then binds render states and the final shader.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Effects;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Color = SharpDX.Color;
using Matrix = SharpDX.Matrix;
using Vector4 = SharpDX.Vector4;

using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;

namespace Elvozo.DirectX.Shaders;

public class DirectionalLightShader : SharedDXDeviceResource, IStandardShader
{
    /// <summary>
    /// CPU-side data written into the internal camera buffer; it is uploaded only while that
    /// internal buffer is the active one.
    /// </summary>
    private LightPacker.ShadowCameraData _perFrameConstantBufferData;
    private Buffer _perFrameCameraConstantsBuffer;
    /// <summary>
    /// Each per-frame buffer has an owned "Internal" instance and an active reference; the active
    /// one may point at a caller's buffer set through SetCustomPerFrameConstantBuffers.
    /// </summary>
    private Buffer _perFrameCameraConstantsBufferInternal;
    private LightPacker.SceneLightingData _perFrameDirectionalLightsConstantsBufferData;
    private Buffer _perFrameDirectionalLightsConstantsBuffer;
    private Buffer _perFrameDirectionalLightsConstantsBufferInternal;
    /// <summary>
    /// CPU mirror of the per-object constant buffer; ApplyMaterial compares new values against it
    /// to decide whether an upload is needed.
    /// </summary>
    private MaterialConstants _perObjectConstantBufferData;
    private Buffer _perObjectConstantsBuffer;
    private InputElement[] _inputElements;

    /// <summary>
    /// Set by each ApplyMaterial call and read by ApplyFinalShader to pick the textured or
    /// untextured shader variant.
    /// </summary>
    private bool _hasTextureInMaterial;
    /// <summary>
    /// Also read by InitializePerPixelShader, so it must be set before that runs for the two-sided
    /// pixel shader to be loaded.
    /// </summary>
    private bool _isTwoSided;
    /// <summary>
    /// True while the per-object buffer copy holds identity world matrices, letting consecutive
    /// identity objects skip rewriting them.
    /// </summary>
    private bool _isIdentityMatrixUploaded;
    /// <summary>
    /// True when any per-object value changed during the current ApplyMaterial; it forces both the
    /// upload and the rebinding of slot 2.
    /// </summary>
    private bool _materialDataChanged;

    private Matrix _currentViewProjectionMatrix;

    private RenderingContext _renderingContext;
    private ContextStatesManager _contextStatesManager;

    private ShaderQuality _currentShaderQuality;

    /// <summary>
    /// When true, the next ApplyMaterial clears the MaterialFlags of the geometry it receives, so
    /// its cached "unchanged" bits are evaluated again.
    /// </summary>
    private bool _resetWasCalled;

    
    /// <summary>
    /// Prefix combined with each shader file name below to form the key passed to the
    /// EffectsManager lookups.
    /// </summary>
    internal const string ShaderPathPrefix = "DirectionalLightShader.";

    private const string VertexShaderFileNameNoTexture = ShaderPathPrefix + "DirectionalLight_NoTexture.vs";
    private const string VertexShaderFileNameTexture = ShaderPathPrefix + "DirectionalLight_Texture.vs";

    private const string PerPixelVertexShaderFileNameNoTexture = ShaderPathPrefix + "DirectionalLight_PerPixelNoTexture.vs";
    private const string PerPixelVertexShaderFileNameTexture = ShaderPathPrefix + "DirectionalLight_PerPixelTexture.vs";

    private const string PixelShaderFileNameNoTexture = ShaderPathPrefix + "DirectionalLight_NoTexture.ps";
    private const string PixelShaderFileNameTexture = ShaderPathPrefix + "DirectionalLight_Texture.ps";

    private const string PerPixelPixelShaderFileNameNoTexture = ShaderPathPrefix + "DirectionalLight_PerPixelNoTexture.ps";
    private const string PerPixelPixelShaderFileNameNoTextureTwoSided = ShaderPathPrefix + "DirectionalLight_PerPixelNoTexture_TwoSided.ps";
    private const string PerPixelPixelShaderFileNameTexture = ShaderPathPrefix + "DirectionalLight_PerPixelTexture.ps";


    // NoTexture
    private SharedDXResourceWrapper<VertexShader> _vertexShader;
    private SharedDXResourceWrapper<InputLayout> _inputLayout;
    private SharedDXResourceWrapper<PixelShader> _pixelShader;

    // HasTexture
    private SharedDXResourceWrapper<VertexShader> _vertexShaderTexture;
    private SharedDXResourceWrapper<InputLayout> _inputLayoutTexture;
    private SharedDXResourceWrapper<PixelShader> _pixelShaderTexture;

    // PerPixel - NoTexture
    private SharedDXResourceWrapper<VertexShader> _perPixelVertexShader;
    private SharedDXResourceWrapper<InputLayout> _perPixelInputLayout;
    private SharedDXResourceWrapper<PixelShader> _perPixelPixelShader;
    private SharedDXResourceWrapper<PixelShader> _perPixelPixelShaderTwoSided;

    // PerPixel - Texture
    private SharedDXResourceWrapper<VertexShader> _perPixelVertexShaderTexture;
    private SharedDXResourceWrapper<InputLayout> _perPixelInputLayoutTexture;
    private SharedDXResourceWrapper<PixelShader> _perPixelPixelShaderTexture;





    /// <summary>
    /// Allocates buffers only once; later calls return at once when IsInitialized is already set.
    /// </summary>
    protected override void OnInitializeResources(DXDevice dxDevice)
    {
        if (IsInitialized)
            return;
            
        InitializeCommonResources();
    }

    /// <summary>
    /// All four shader variants share one input element layout (position, normal, texture
    /// coordinate), so it is built once and reused for every GetVertexShader call.
    /// </summary>
    private void InitializeCommonResources()
    {
        _inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate);

        InitializePerFrameConstantBuffers();
        InitializePerFrameDirectionalLightsConstantBuffers();

        InitializePerObjectConstantBuffer();
    }


    /// <summary>
    /// Loads every shader variant up front. The per-pixel two-sided pixel shader is included only
    /// when _isTwoSided is already true at the time of this call.
    /// </summary>
    public void PreloadShaders()
    {
        InitializeStandardShader();
        InitializeStandardWithTextureShader();
        InitializePerPixelShader();
        InitializePerPixelWithTextureShader();
    }

    /// <summary>
    /// Only sets a flag; the actual clearing of MaterialFlags happens inside the next
    /// ApplyMaterial.
    /// </summary>
    public void ResetRenderableGeometryMaterialFlagsValue()
    {
        _resetWasCalled = true;
    }


    /// <summary>
    /// Each Initialize method fetches only the wrappers that are still null, so it is cheap to call
    /// before every draw. GetVertexShader also returns the matching input layout through its out
    /// parameter.
    /// </summary>
    private void InitializeStandardShader()
    {
        if (_vertexShader == null)
            _vertexShader = parentDXDevice.EffectsManager.GetVertexShader(VertexShaderFileNameNoTexture, _inputElements, out _inputLayout, throwExceptionIfNotFound: true);

        if (_pixelShader == null)
            _pixelShader = parentDXDevice.EffectsManager.GetPixelShader(PixelShaderFileNameNoTexture, throwExceptionIfNotFound: true);
    }
    private void InitializeStandardWithTextureShader()
    {
        if (_vertexShaderTexture == null)
            _vertexShaderTexture = parentDXDevice.EffectsManager.GetVertexShader(VertexShaderFileNameTexture, _inputElements, out _inputLayoutTexture, throwExceptionIfNotFound: true);

        if (_pixelShaderTexture == null)
            _pixelShaderTexture = parentDXDevice.EffectsManager.GetPixelShader(PixelShaderFileNameTexture, throwExceptionIfNotFound: true);
    }

    private void InitializePerPixelShader()
    {
        if (_perPixelVertexShader == null)
            _perPixelVertexShader = parentDXDevice.EffectsManager.GetVertexShader(PerPixelVertexShaderFileNameNoTexture, _inputElements, out _perPixelInputLayout, throwExceptionIfNotFound: true);

        if (_perPixelPixelShader == null)
            _perPixelPixelShader = parentDXDevice.EffectsManager.GetPixelShader(PerPixelPixelShaderFileNameNoTexture, throwExceptionIfNotFound: true);

        // The two-sided variant is fetched only when the current material needs it; otherwise it
        // stays null.
        if (_isTwoSided)
        {
            if (_perPixelPixelShaderTwoSided == null)
                _perPixelPixelShaderTwoSided = parentDXDevice.EffectsManager.GetPixelShader(PerPixelPixelShaderFileNameNoTextureTwoSided, throwExceptionIfNotFound: true);
        }
    }

    private void InitializePerPixelWithTextureShader()
    {
        if (_perPixelVertexShaderTexture == null)
            _perPixelVertexShaderTexture = parentDXDevice.EffectsManager.GetVertexShader(PerPixelVertexShaderFileNameTexture, _inputElements, out _perPixelInputLayoutTexture, throwExceptionIfNotFound: true);

        if (_perPixelPixelShaderTexture == null)
            _perPixelPixelShaderTexture = parentDXDevice.EffectsManager.GetPixelShader(PerPixelPixelShaderFileNameTexture, throwExceptionIfNotFound: true);
    }


    /// <summary>
    /// A null argument restores the internal buffer for that slot. ApplyPerFrameSettings compares
    /// buffer references, so a custom buffer is never written here and its contents stay the
    /// caller's responsibility.
    /// </summary>
    public void SetCustomPerFrameConstantBuffers(Buffer perFrameCameraConstantsBuffer, Buffer perFrameDirectionalLightsConstantsBuffer = null)
    {
        if (perFrameCameraConstantsBuffer != null)
            _perFrameCameraConstantsBuffer = perFrameCameraConstantsBuffer;
        else
            _perFrameCameraConstantsBuffer = _perFrameCameraConstantsBufferInternal;

        if (perFrameDirectionalLightsConstantsBuffer != null)
            _perFrameDirectionalLightsConstantsBuffer = perFrameDirectionalLightsConstantsBuffer;
        else
            _perFrameDirectionalLightsConstantsBuffer = _perFrameDirectionalLightsConstantsBufferInternal;
    }


    /// <summary>
    /// The active reference starts out pointing at the internal buffer; it changes only through
    /// SetCustomPerFrameConstantBuffers.
    /// </summary>
    private void InitializePerFrameConstantBuffers()
    {
        _perFrameCameraConstantsBufferInternal = parentDXDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "DirectionalLightShader_perFrameCameraConstantsBuffer");
        _perFrameCameraConstantsBuffer = _perFrameCameraConstantsBufferInternal;
    }

    private void InitializePerFrameDirectionalLightsConstantBuffers()
    {
        _perFrameDirectionalLightsConstantsBufferInternal = parentDXDevice.CreateConstantBuffer(LightPacker.SceneLightingData.SizeInBytes, "DirectionalLightShader_perFrameDirectionalLightsConstantsBuffer");
        _perFrameDirectionalLightsConstantsBuffer = _perFrameDirectionalLightsConstantsBufferInternal;
    }

    private void InitializePerObjectConstantBuffer()
    {
        _perObjectConstantsBuffer = parentDXDevice.CreateConstantBuffer(MaterialConstants.SizeInBytes, "DirectionalLightShader_perObjectConstantsBuffer");
    }


    /// <summary>
    /// Must precede the ApplyMaterial calls of each frame. ApplyMaterial throws if
    /// _renderingContext was never set, and it relies on the resets made at the end of this method.
    /// </summary>
    public void ApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
    {
        // Releases and nulls every shader wrapper, including any loaded by PreloadShaders; the
        // Set*Shader methods then fetch them again through their Initialize calls.
        DisposeInternalShaders();

        _renderingContext = renderingContext;
        _contextStatesManager = renderingContext.ContextStatesManager;

        // Used as the fallback when a material's PreferedShaderQuality is Default.
        _currentShaderQuality = renderingContext.DXScene.ShaderQuality;

        _currentViewProjectionMatrix = camera.GetViewProjection();


        // Reference comparison: the buffer is filled only when it is the internal one, not a
        // caller's buffer.
        if (_perFrameCameraConstantsBuffer == _perFrameCameraConstantsBufferInternal)
        {
            // Use internal per frame buffer
            // Always update this when ApplyPerFrameSettings is called because we do not know when the shader was last set and the internal buffer's data was replaced
            _perFrameConstantBufferData.ViewProjection = _currentViewProjectionMatrix;
            // The fields are filled as written: LightPosition receives the camera position and
            // DepthBias the far plane distance.
            _perFrameConstantBufferData.LightPosition = camera.GetCameraPosition();
            _perFrameConstantBufferData.DepthBias = camera.FarPlaneDistance;

            renderingContext.DeviceContext.UpdateSubresource(ref _perFrameConstantBufferData, _perFrameCameraConstantsBufferInternal);
        }

        // LightPacker.PackLightingData turns the light list into the SceneLightingData layout
        // before it is copied to the GPU.
        if (_perFrameDirectionalLightsConstantsBuffer == _perFrameDirectionalLightsConstantsBufferInternal)
        {
            // Use internal per frame buffer
            // Always update this when ApplyPerFrameSettings is called because we do not know when the shader was last set and the internal buffer's data was replaced

            LightPacker.PackLightingData(lights, ref _perFrameDirectionalLightsConstantsBufferData);
            renderingContext.DeviceContext.UpdateSubresource(ref _perFrameDirectionalLightsConstantsBufferData,
                _perFrameDirectionalLightsConstantsBufferInternal);
        }

        // Reset the world matrix in _perObjectConstantBufferData so that the next ApplyMaterial call writes the object's matrix again
        _perObjectConstantBufferData.worldMatrix = Matrix.Zero;

        // After these resets, the first ApplyMaterial of the frame uploads its data even when
        // values match the previous frame, because the matrix comparison against zero fails and
        // slot 2 is rebound.
        _isIdentityMatrixUploaded = false;
        _materialDataChanged = true;

        // Makes the next ApplyMaterial clear the flags of the geometry it receives.
        _resetWasCalled = true;
    }

    /// <summary>
    /// Each block below is skipped when its "unchanged" bit is set in MaterialFlags. A bit is added
    /// only when the computed value already matched the CPU mirror, so changed values are
    /// recomputed on the next call.
    /// </summary>
    public void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
    {
        bool hasTransparency = false;
        BlendState blendStateOverride = null;

        // Cleared at the start of each call; each block sets it when its value differs from the
        // mirror, and the upload and the slot 2 rebinding depend on it.
        _materialDataChanged = false;

        if (_renderingContext == null)
            throw new DXEngineException("ApplyMaterial called without calling ApplyPerFrameSettings. This is usually caused by not registering the effect to EffectsManager.");

        DeviceContext deviceContext = _renderingContext.DeviceContext;

        // _resetWasCalled is a field of the shader, not of the geometry, so only the first
        // geometry seen after the reset has its flags zeroed before it is cleared.
        if (_resetWasCalled)
        {
            renderableGeometry.MaterialFlags = 0;
            _resetWasCalled = false;
        }


        // Handle DiffuseColor
        if ((renderableGeometry.MaterialFlags & DXFlag_MaterialDiffuseUnchanged) == 0)
        {
            var diffuseMaterial = material as IDiffuseMaterial;

            Color4 color;
            float alpha;

            if (diffuseMaterial != null)
            {
                alpha = diffuseMaterial.Alpha;

                // Non-premultiplied colors are multiplied by alpha. Example: diffuse (1, 0.5, 0)
                // with alpha 0.5 becomes (0.5, 0.25, 0, 0.5).
                if (diffuseMaterial.IsPreMultipliedAlphaColor)
                    color = new Color4(diffuseMaterial.DiffuseColor.Red, diffuseMaterial.DiffuseColor.Green, diffuseMaterial.DiffuseColor.Blue, alpha);
                else
                    color = new Color4(diffuseMaterial.DiffuseColor.Red * alpha, diffuseMaterial.DiffuseColor.Green * alpha, diffuseMaterial.DiffuseColor.Blue * alpha, alpha);

                if (diffuseMaterial.HasTransparency)
                    hasTransparency = true;
            }
            else
            {
                // A material without diffuse data gets opaque black (SharpDX Color.Black converts
                // to alpha 1).
                color = Color.Black;
            }

            // Only a mismatch triggers the upload; a match sets the unchanged bit so the next call
            // can skip this block.
            if (_perObjectConstantBufferData.diffuseColor != color)
            {
                _materialDataChanged = true;
                _perObjectConstantBufferData.diffuseColor = color;
            }
            else
            {
                // The transparency result is stored in its own bit because later calls skip this
                // block and read transparency back from MaterialFlags instead.
                renderableGeometry.MaterialFlags |= DXFlag_MaterialDiffuseUnchanged;

                if (hasTransparency)
                    renderableGeometry.MaterialFlags |= DXFlag_MaterialHasTransparency;
            }
        }
        else
        {
            // Restores the transparency decision that was cached when the diffuse bit was set.
            hasTransparency = (renderableGeometry.MaterialFlags & DXFlag_MaterialHasTransparency) != 0;
        }


        // Handle SpecularColor and SpecularPower
        if ((renderableGeometry.MaterialFlags & DXFlag_MaterialSpecularUnchanged) == 0)
        {
            var specularMaterial = material as ISpecularMaterial;

            byte hasSpecularColorValue;
            float specularPowerValue;
            Vector4 finalSpecularColor;
            
            if (specularMaterial != null && specularMaterial.HasSpecularColor)
            {
                hasSpecularColorValue = 1;

                specularPowerValue = specularMaterial.SpecularPower;
                // Power is clamped to at least 1 and stored in the w component. Example: power 0.2
                // is stored as 1, power 64 stays 64.
                if (specularPowerValue < 1)
                    specularPowerValue = 1;

                finalSpecularColor = new Vector4(specularMaterial.SpecularColor.Red, specularMaterial.SpecularColor.Green, specularMaterial.SpecularColor.Blue, specularPowerValue);
            }
            else
            {
                hasSpecularColorValue = 0;
                // The default has w = 1, matching the clamped minimum power, with the enabled byte
                // set to 0.
                finalSpecularColor = _defaultSpecularFinalColor;
            }

            // Both the enabled byte and the color must match for the block to be marked unchanged.
            if (_perObjectConstantBufferData.specularEnabled == hasSpecularColorValue &&
                _perObjectConstantBufferData.specularColor == finalSpecularColor)
            {
                renderableGeometry.MaterialFlags |= DXFlag_MaterialSpecularUnchanged;
            }
            else
            {
                _perObjectConstantBufferData.specularEnabled = hasSpecularColorValue;
                _perObjectConstantBufferData.specularColor = finalSpecularColor;
                _materialDataChanged = true;
            }
        }


        // Handle EmissiveColor
        if ((renderableGeometry.MaterialFlags & DXFlag_MaterialEmissiveUnchanged) == 0)
        {
            bool hasOnlyEmissiveColor = false;
            var emissiveMaterial = material as IEmissiveMaterial;

            Color3 emissiveColor;

            if (emissiveMaterial != null)
            {
                emissiveColor = emissiveMaterial.EmissiveColor;

                // Emissive-only materials draw with additive premultiplied blending.
                // blendStateOverride may still be replaced later by a texture material's
                // TextureBlendState.
                if (emissiveMaterial.HasOnlyEmissiveColor)
                {
                    hasOnlyEmissiveColor = true;
                    blendStateOverride = _renderingContext.CommonStates.PremultipliedAdditiveBlend;
                }
            }
            else
            {
                emissiveColor = Color3.Black;
            }

            if (_perObjectConstantBufferData.emissiveColor != emissiveColor)
            {
                _perObjectConstantBufferData.emissiveColor = emissiveColor;
                _materialDataChanged = true;
            }
            else
            {
                // The unchanged bit is never set for emissive-only materials. This keeps the block
                // running on every call, so the additive blend override is recomputed each time.
                if (!hasOnlyEmissiveColor)
                    renderableGeometry.MaterialFlags |= DXFlag_MaterialEmissiveUnchanged;
            }
        }



        // Handle two sided lighting
        bool isTwoSided = false;
        // Unlike the blocks above, two-sided handling runs on every call, because _isTwoSided has
        // to be refreshed for shader selection.
        var twoSidedMaterial = material as ITwoSidedMaterial;
        if (twoSidedMaterial != null)
        {
            isTwoSided = twoSidedMaterial.IsTwoSided;
            if (isTwoSided)
                renderableGeometry.MaterialFlags |= DXFlag_MaterialIsTwoSided;
        }
        else
        {
            isTwoSided = false;
        }

        // ApplyFinalShader uses this to choose the two-sided per-pixel pixel shader and make sure
        // it is loaded.
        _isTwoSided = isTwoSided;


        // Handle IsTwoSided
        byte isTwoSidedByte = isTwoSided ? (byte)1 : (byte)0;
        // The flag is stored as a byte (0 or 1) in the constant buffer; it is written only when it
        // differs.
        if (_perObjectConstantBufferData.twoSidedFlag != isTwoSidedByte)
        {
            _perObjectConstantBufferData.twoSidedFlag = isTwoSidedByte;
            _materialDataChanged = true;
        }


        // Handle IsBackFaceMaterial (for example in SolidBorderLine - in order to light border we pass two triangles one with front face and one with back face material)
        float backFaceValue = (renderableGeometry.IsBackFaceMaterial && !isTwoSided) ? -1 : 1;
        // Gives -1 only for a back-face material that is not two-sided. Example:
        // IsBackFaceMaterial true and isTwoSided false gives -1; two-sided always gives 1.
        if (_perObjectConstantBufferData.backFaceSign != backFaceValue)
        {
            _perObjectConstantBufferData.backFaceSign = backFaceValue;
            _materialDataChanged = true;
        }


        // Texture
        var diffuseTextureMaterial = material as IDiffuseTextureMaterial;
        // Only the first texture is used, and only when the array exists, is not empty and its
        // first entry is not null; otherwise the untextured path applies.
        if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures.Length > 0 && diffuseTextureMaterial.DiffuseTextures[0] != null)
        {
            _contextStatesManager.SetPixelShaderResource(diffuseTextureMaterial.DiffuseTextures[0], slot: 0);

            SamplerState samplerState;
            // Falls back to the common wrap sampler when the material supplies no sampler state.
            if (diffuseTextureMaterial.SamplerStates != null && diffuseTextureMaterial.SamplerStates.Length > 0)
                samplerState = diffuseTextureMaterial.SamplerStates[0];
            else
                samplerState = _renderingContext.CommonStates.WrapSampler;

            _contextStatesManager.SetSamplerState(samplerState, slot: 0);

            // Replaces any emissive override set earlier. If TextureBlendState is null, the blend
            // choice below falls back to the transparency-based state.
            blendStateOverride = diffuseTextureMaterial.TextureBlendState;

            if (_perObjectConstantBufferData.alphaClipThreshold != diffuseTextureMaterial.AlphaClipThreshold)
            {
                _perObjectConstantBufferData.alphaClipThreshold = diffuseTextureMaterial.AlphaClipThreshold;
                _materialDataChanged = true;
            }

            _hasTextureInMaterial = true;
        }
        else
        {
            _hasTextureInMaterial = false;

            // Without a texture the clip threshold is forced to 0, written only if the mirror held
            // another value.
            if (_perObjectConstantBufferData.alphaClipThreshold != 0)
            {
                _perObjectConstantBufferData.alphaClipThreshold = 0;
                _materialDataChanged = true;
            }
        }


        // World Matrix
        if ((renderableGeometry.MaterialFlags & DXFlag_MaterialMatricesUnchanged) == 0)
        {
            // _isIdentityMatrixUploaded records whether identity is already in the buffer.
            // ApplyPerFrameSettings clears it and zeroes the matrix, so the first identity object
            // of a frame always writes.
            if (renderableGeometry.IsWorldMatrixIdentity)
            {
                if (!_isIdentityMatrixUploaded)
                {
                    // identity matrix is not yet set to the shader
                    _perObjectConstantBufferData.worldMatrix = Matrix.Identity;
                    _perObjectConstantBufferData.worldInverseTransposeMatrix = Matrix.Identity;
                    _isIdentityMatrixUploaded = true;
                    _materialDataChanged = true;
                }
                else
                {
                    // identity matrix was already set to the shader
                    renderableGeometry.MaterialFlags |= DXFlag_MaterialMatricesUnchanged;
                }
            }
            else
            {
                // Once _isIdentityMatrixUploaded is true, the buffer holds identity, so the write is forced
                // even if the comparison would pass. After writing a non-identity matrix, the
                // field is cleared.
                if (!CommonUtils.CompareMatricesFast(ref _perObjectConstantBufferData.worldMatrix, ref renderableGeometry.WorldMatrix) || _isIdentityMatrixUploaded)
                {
                    _perObjectConstantBufferData.worldMatrix = renderableGeometry.WorldMatrix;
                    _perObjectConstantBufferData.worldInverseTransposeMatrix = renderableGeometry.WorldInverseTransposeMatrix;
                    _materialDataChanged = true;
                }
                else
                {
                    // World matrix has not changed -> no change in InverseTransposeWorldMatrix
                    renderableGeometry.MaterialFlags |= DXFlag_MaterialMatricesUnchanged;
                }

                _isIdentityMatrixUploaded = false;
            }
        }
        

        
        // Uploads the whole per-object struct once, after all blocks have run, and only if at
        // least one value differed.
        if (_materialDataChanged)
            deviceContext.UpdateSubresource(ref _perObjectConstantBufferData, _perObjectConstantsBuffer);

        
        if ((renderableGeometry.MaterialFlags & DXFlag_RasterizerStateSet) == 0)
        {
            // A back-face material flips the winding, so the opposite faces get culled.
            bool isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;
            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCounterClockwise = !isFrontCounterClockwise;

            // We do not use RemoveFaces for two sides materials - the surface is visible from both sides
            RasterizerState rasterizerState;
            // Two-sided surfaces use no culling. Otherwise counter-clockwise front faces use
            // CullClockwise and clockwise ones use CullCounterClockwise. When the manager already
            // holds the chosen state, the bit is set so the choice is skipped next time.
            if (isTwoSided)
                rasterizerState = parentDXDevice.CommonStates.CullNone;
            else
                rasterizerState = isFrontCounterClockwise ? parentDXDevice.CommonStates.CullClockwise : parentDXDevice.CommonStates.CullCounterClockwise;

            // Cull back faces based on culling material
            if (_contextStatesManager.RasterizerState != rasterizerState)
                _contextStatesManager.SetRasterizerState(rasterizerState, isFrontCounterClockwise);
            else
                renderableGeometry.MaterialFlags |= DXFlag_RasterizerStateSet;
        }




        // Alpha blending
        if (blendStateOverride != null)
        {
            // Priority order: an explicit override, then premultiplied alpha blending for
            // transparent materials, then opaque.
            _contextStatesManager.BlendState = blendStateOverride;
        }
        else if (hasTransparency)
        {
            _contextStatesManager.BlendState = _renderingContext.CommonStates.PremultipliedAlphaBlend;
        }
        else
        {
            _contextStatesManager.BlendState = _renderingContext.CommonStates.Opaque;
        }


        // Transparent and opaque draws use different default depth-stencil states, chosen from the
        // same hasTransparency value as the blend state.
        if (hasTransparency)
        {
            _contextStatesManager.DepthStencilState = _renderingContext.CommonStates.DefaultTransparentDepthStencilState;
        }
        else
        {
            _contextStatesManager.DepthStencilState = _renderingContext.CommonStates.DefaultOpaqueDepthStencilState;
        }

        // A material's own quality wins unless it is Default, in which case the scene quality
        // captured in ApplyPerFrameSettings is used.
        ShaderQuality shaderQuality = material.PreferedShaderQuality;
        if (shaderQuality == ShaderQuality.Default)
            shaderQuality = _currentShaderQuality;


        ApplyFinalShader(shaderQuality);
    }

    /// <summary>
    /// StandardEffect.IsUsingPerPixelShader decides between the per-pixel and per-vertex families;
    /// _hasTextureInMaterial then picks the variant within the family.
    /// </summary>
    private void ApplyFinalShader(ShaderQuality shaderQuality)
    {
        if (StandardEffect.IsUsingPerPixelShader(shaderQuality))
        {
            if (_hasTextureInMaterial)
                SetPerPixelWithTextureShader();
            else
                SetPerPixelNoTextureShader();
        }
        else
        {
            if (_hasTextureInMaterial)
                SetStandardWithTextureShader();
            else
                SetStandardNoTextureShader();
        }
    }

    /// <summary>
    /// The Initialize call reloads wrappers that ApplyPerFrameSettings disposed. The per-vertex
    /// paths assign the pixel shader directly and bind no pixel shader constant buffers.
    /// </summary>
    private void SetStandardNoTextureShader()
    {
        InitializeStandardShader();

        _contextStatesManager.InputLayout = _inputLayout.Resource;
        _contextStatesManager.PixelShader = _pixelShader.Resource;

        // The returned bool decides whether the per-frame buffers at slots 0 and 1 are bound
        // again.
        bool shouldReapplyVSConstants = _contextStatesManager.SetVertexShader(_vertexShader.Resource);

        ApplyVertexShaderConstants(shouldReapplyVSConstants, _materialDataChanged);
    }

    private void SetStandardWithTextureShader()
    {
        InitializeStandardWithTextureShader();

        _contextStatesManager.InputLayout = _inputLayoutTexture.Resource;
        _contextStatesManager.PixelShader = _pixelShaderTexture.Resource;

        bool shouldReapplyVSConstants = _contextStatesManager.SetVertexShader(_vertexShaderTexture.Resource);

        ApplyVertexShaderConstants(shouldReapplyVSConstants, _materialDataChanged);
    }

    /// <summary>
    /// Per-pixel paths bind constant buffers to both the vertex and the pixel stage, each governed
    /// by its own SetPixelShader/SetVertexShader result.
    /// </summary>
    private void SetPerPixelNoTextureShader()
    {
        InitializePerPixelShader();

        _contextStatesManager.InputLayout = _perPixelInputLayout.Resource;

        bool shouldReapplyVSConstants = _contextStatesManager.SetVertexShader(_perPixelVertexShader.Resource);
        bool shouldReapplyPSConstants;

        // _isTwoSided was set by ApplyMaterial before this runs, so InitializePerPixelShader above
        // has already loaded the two-sided shader when it is needed.
        if (_isTwoSided)
            shouldReapplyPSConstants = _contextStatesManager.SetPixelShader(_perPixelPixelShaderTwoSided.Resource);
        else
            shouldReapplyPSConstants = _contextStatesManager.SetPixelShader(_perPixelPixelShader.Resource);


        ApplyVertexShaderConstants(shouldReapplyVSConstants, _materialDataChanged);
        ApplyPixelShaderConstants(shouldReapplyPSConstants, _materialDataChanged);
    }

    private void SetPerPixelWithTextureShader()
    {
        InitializePerPixelWithTextureShader();

        _contextStatesManager.InputLayout = _perPixelInputLayoutTexture.Resource;

        bool shouldReapplyVSConstants = _contextStatesManager.SetVertexShader(_perPixelVertexShaderTexture.Resource);
        bool shouldReapplyPSConstants = _contextStatesManager.SetPixelShader(_perPixelPixelShaderTexture.Resource);

        ApplyVertexShaderConstants(shouldReapplyVSConstants, _materialDataChanged);
        ApplyPixelShaderConstants(shouldReapplyPSConstants, _materialDataChanged);
    }

    /// <summary>
    /// Slots 0 and 1 hold the active camera and light buffers, and slot 2 holds the per-object
    /// buffer. The per-frame slots are rebound only after a shader switch.
    /// </summary>
    private void ApplyVertexShaderConstants(bool shouldReapplyVSConstants, bool materialDataChanged)
    {
        if (shouldReapplyVSConstants)
        {
            _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameCameraConstantsBuffer, slot: 0, forceOverrideExistingBuffer: false);
            _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameDirectionalLightsConstantsBuffer, slot: 1, forceOverrideExistingBuffer: false);
        }

        // Slot 2 is rebound after a shader switch or a per-object upload, and here
        // forceOverrideExistingBuffer is true, unlike the per-frame slots.
        if (materialDataChanged || shouldReapplyVSConstants)
            _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, slot: 2, forceOverrideExistingBuffer: true);
    }

    private void ApplyPixelShaderConstants(bool shouldReapplyPSConstants, bool materialDataChanged)
    {
        if (shouldReapplyPSConstants)
        {
            _contextStatesManager.SetPixelShaderConstantBuffer(_perFrameCameraConstantsBuffer, slot: 0, forceOverrideExistingBuffer: false);
            _contextStatesManager.SetPixelShaderConstantBuffer(_perFrameDirectionalLightsConstantsBuffer, slot: 1, forceOverrideExistingBuffer: false);
        }

        if (materialDataChanged || shouldReapplyPSConstants)
            _contextStatesManager.SetPixelShaderConstantBuffer(_perObjectConstantsBuffer, slot: 2, forceOverrideExistingBuffer: true);
    }


    #region DXFlags
        
    /// <summary>
    /// Each flag is a distinct power-of-two bit in RenderablePrimitiveBase.MaterialFlags. Bits 1,
    /// 2, 4, 8 and 16 let ApplyMaterial skip blocks; bit 32 caches the transparency result that
    /// goes with bit 1.
    /// </summary>
    uint DXFlag_MaterialDiffuseUnchanged    = 1;
    uint DXFlag_MaterialSpecularUnchanged   = 2;
    uint DXFlag_MaterialEmissiveUnchanged   = 4;
    uint DXFlag_MaterialMatricesUnchanged   = 8;
    uint DXFlag_RasterizerStateSet          = 16;
    uint DXFlag_MaterialHasTransparency     = 32;
    uint DXFlag_MaterialIsTwoSided          = 64;

    #endregion




    /// <summary>
    /// Managed resources are released only when disposing is true, but base.Dispose runs in every
    /// case through the finally block.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        try
        {
            if (!disposing)
                return;

            DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);

            DisposeHelper.DisposeAndNullify(ref _perFrameDirectionalLightsConstantsBufferInternal);
            DisposeHelper.DisposeAndNullify(ref _perFrameCameraConstantsBufferInternal);
            // Custom buffers from SetCustomPerFrameConstantBuffers are only dereferenced, not
            // disposed; this class disposes only the buffers it created.
            _perFrameCameraConstantsBuffer = null;
            _perFrameDirectionalLightsConstantsBuffer = null;

            DisposeInternalShaders();

            _contextStatesManager = null;
            _renderingContext = null;
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Disposes and nulls every input layout and shader wrapper; the lazy Initialize methods fetch
    /// them again on the next use.
    /// </summary>
    private void DisposeInternalShaders()
    {
        // Release all unmanaged resources
        DisposeHelper.DisposeAndNullify(ref _inputLayoutTexture);
        DisposeHelper.DisposeAndNullify(ref _inputLayout);
        DisposeHelper.DisposeAndNullify(ref _perPixelInputLayoutTexture);
        DisposeHelper.DisposeAndNullify(ref _perPixelInputLayout);

        DisposeHelper.DisposeAndNullify(ref _vertexShader);
        DisposeHelper.DisposeAndNullify(ref _vertexShaderTexture);
        DisposeHelper.DisposeAndNullify(ref _pixelShader);
        DisposeHelper.DisposeAndNullify(ref _pixelShaderTexture);

        DisposeHelper.DisposeAndNullify(ref _perPixelVertexShader);
        DisposeHelper.DisposeAndNullify(ref _perPixelVertexShaderTexture);
        
        DisposeTwoSidedShaders();
    }

    /// <summary>
    /// Releases all three per-pixel pixel shaders, the textured and one-sided ones included, not
    /// only the two-sided variant.
    /// </summary>
    private void DisposeTwoSidedShaders()
    {
        DisposeHelper.DisposeAndNullify(ref _perPixelPixelShader);
        DisposeHelper.DisposeAndNullify(ref _perPixelPixelShaderTwoSided);
        DisposeHelper.DisposeAndNullify(ref _perPixelPixelShaderTexture);
    }

    
    #region Internal structure declarations

    /// <summary>
    /// Explicit layout matches the per-object HLSL constant buffer: 192 bytes, a multiple of the 16
    /// bytes Direct3D 11 requires for constant buffer sizes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = SizeInBytes)]
    internal struct MaterialConstants
    {
        public const int SizeInBytes = 192;
        [FieldOffset(0)]  public Color4 diffuseColor;
        [FieldOffset(16)] public Vector4 specularColor;
        [FieldOffset(32)] public Color3 emissiveColor;
        /// <summary>
        /// The 12-byte Color3 ends at 44, so backFaceSign fills the last float of that 16-byte
        /// register.
        /// </summary>
        [FieldOffset(44)] public float backFaceSign;
        [FieldOffset(48)] public float alphaClipThreshold;
        /// <summary>
        /// Both flags are single bytes at separate 4-byte offsets; the shader side reads each
        /// through its own offset.
        /// </summary>
        [FieldOffset(52)] public byte twoSidedFlag; // byte = bool
        [FieldOffset(56)] public byte specularEnabled; // byte = bool
        /// <summary>
        /// The two 64-byte matrices start at 64 and 128, which ends the struct exactly at 192.
        /// </summary>
        [FieldOffset(64)] public Matrix worldMatrix;
        [FieldOffset(128)] public Matrix worldInverseTransposeMatrix;
    }

    #endregion

    #region Static fields

    /// <summary>
    /// Specular value used when a material has no specular color: black, with power 1 in w, the
    /// same as the clamped minimum.
    /// </summary>
    private static readonly Vector4 _defaultSpecularFinalColor = new Vector4(0, 0, 0, 1);
    #endregion
}
