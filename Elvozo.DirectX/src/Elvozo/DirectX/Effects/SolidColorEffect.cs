using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX.Direct3D11;
using SharpDX;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using System.Runtime.InteropServices;
using DepthStencilState = SharpDX.Direct3D11.DepthStencilState;
using Device = SharpDX.Direct3D11.Device;
using Buffer = SharpDX.Direct3D11.Buffer;
using Utilities = SharpDX.Utilities;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// SolidColorEffect set diffuse color to all rendered objects. And also sets emissive and ambient light color that is calculated from all light sources in the passed lights collection.
    /// <para>If rendered object uses IDiffuseTextureMaterial, then texture is used as diffuse material.</para>
    /// <para>This effect supports rendering lines (LineMaterial) and instanced objects (InstancedObjectsPrimitive - sphers; SpherePrimitive3D, BoxPrimitive3D, ...).</para>
    /// </summary>
    public class SolidColorEffect : Effect
    {
        public const string EffectName = "SolidColorEffect";

        #region Private fields

        // Logger is static object because it is shared by all SolidColorEffects
        private static object _logger;

        private DXDevice _dxDevice;


        private Matrix _viewProjectionMatrix;


        private Buffer _perFrameCameraConstantsBuffer;
        private LightPacker.ShadowCameraData _perFrameCameraConstantsBufferData;

        #region PerObjectConstantsBuffer

        // Per Object constant buffer
        private Buffer _perObjectConstantsBuffer;
        // Holder of Per Object constant buffer data
        private PerObjectConstants _perObjectConstantsBufferData;

        /// <summary>
        /// Constant buffer layout: WorldMatrix takes bytes 0 to 63 and Color2 takes bytes 64 to 79.
        /// The size of 80 is a multiple of 16, as Direct3D constant buffers require, and it must
        /// match the vertex shader's b2 layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private struct PerObjectConstants
        {
            // We need to pass WorldMatrix for objects without identity matrix

            [FieldOffset(0)]
            public Matrix WorldMatrix;

            [FieldOffset(64)]
            public Color4 Color2;

            public const int SizeInBytes = 80;
        }

        #endregion

        #region AlphaClipBufferStruct

        private Buffer _alphaClipBuffer;
        private AlphaClipConstants _alphaClipBufferData;

        /// <summary>
        /// Padded to 16 bytes because a constant buffer cannot be smaller than one 16-byte
        /// register. Only Threshold is read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct AlphaClipConstants
        {
            [FieldOffset(0)]
            public float Threshold;

            [FieldOffset(4)]
            private float _padding1;

            [FieldOffset(8)]
            private float _padding2;

            [FieldOffset(12)]
            private float _padding3;

            public const int SizeInBytes = 16;
        }

        #endregion

        #region PerObjectOutlineConstantsBufferData

        private Buffer _perObjectOutlineConstantsBuffer;
        private OutlineConstants _perObjectOutlineConstantsBufferData;

        /// <summary>
        /// Layout: WorldMatrix at 0 to 63, Color3 at 64 to 79, then ThicknessX, ThicknessY,
        /// DepthBias2 and WriteMaxDepth fill the last 16-byte register at 80 to 95. WriteMaxDepth
        /// is an int (0 or 1) because HLSL bools are 4 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 96)]
        private struct OutlineConstants
        {
            [FieldOffset(0)]
            public Matrix WorldMatrix;

            [FieldOffset(64)]
            public Color4 Color3;

            [FieldOffset(80)]
            public float ThicknessX;

            [FieldOffset(84)]
            public float ThicknessY;

            [FieldOffset(88)]
            public float DepthBias2; // positive DepthBias will bring objects closer; Use this to value around -0.002 to fight z-fighting

            [FieldOffset(92)]
            public int WriteMaxDepth;

            public const int SizeInBytes = 96;
        }

        #endregion

        private Color3 _ambientLightsColor;

        private float _viewportPixelSizeX;
        private float _viewportPixelSizeY;
        private float _supersamplingFactor;

        /// <summary>
        /// Caches whether the last uploaded world matrix was identity, so an identity matrix is
        /// written only once in a run of identity objects. The normal path uses this value and the
        /// outline path, which has its own buffer, uses _isPreviousOutlineWorldIdentity.
        /// </summary>
        private bool _isPreviousWorldIdentity;
        private bool _isPreviousOutlineWorldIdentity;

        private RenderingContext _renderingContext;

        private StandardMaterial _standardMaterialForInstanceObjectColor;
        private InstancedObjectsEffect _instancedObjectsEffect;
        private ThickLineEffect _thickLineEffect;

        private DeviceContext _deviceContext;
        private ContextStatesManager _contextStatesManager;

        private SharedDXResourceWrapper<VertexShader> _vertexShader;
        private SharedDXResourceWrapper<PixelShader> _pixelShader;
        private SharedDXResourceWrapper<InputLayout> _inputLayout;

        private SharedDXResourceWrapper<VertexShader> _vertexShaderTexture;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderTexture;
        private SharedDXResourceWrapper<PixelShader> _pixelShaderTextureAlphaClip;
        private SharedDXResourceWrapper<InputLayout> _inputLayoutTexture;


        private SharedDXResourceWrapper<VertexShader> _vertexShaderOutline;
        private SharedDXResourceWrapper<InputLayout> _inputLayoutOutline;

        private const string NoLightShaderName = "NoLightShader.";


        #region Setup Shaders

        /// <summary>
        /// Loads the no-texture shaders once, and the outline vertex shader once on the first call
        /// with an outline thickness &gt; 0 (also when an earlier call passed 0).
        /// </summary>
        private void EnsureShadersSource(float outlineThickness)
        {
            InputElement[] inputElements;

            if (_vertexShader == null)
            {
                inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position);

                parentDXDevice.EffectsManager.GetShaders(NoLightShaderName + "NoLightShader_NoTexture.vs", NoLightShaderName + "NoLightShader_NoTexture.ps", inputElements, out _vertexShader, out _pixelShader, out _inputLayout, true);
            }

            if (outlineThickness > 0 && _vertexShaderOutline == null)
            {
                inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal);

                _vertexShaderOutline = parentDXDevice.EffectsManager.GetVertexShader(NoLightShaderName + "NoLightShader_Outline_NoTexture.vs", inputElements, out _inputLayoutOutline, true);
            }
        }


        /// <summary>
        /// Loads the texture vertex shader once, then only the pixel shader variant asked for. Each
        /// variant is created on first use.
        /// </summary>
        private void EnsureTextureShaders(bool isAlphaClip)
        {
            if (_vertexShaderTexture == null)
            {
                InputElement[] inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate);

                _vertexShaderTexture = parentDXDevice.EffectsManager.GetVertexShader(NoLightShaderName + "NoLightShader_Texture.vs", inputElements, out _inputLayoutTexture, true);
            }

            if (isAlphaClip)
            {
                if (_pixelShaderTextureAlphaClip == null)
                    _pixelShaderTextureAlphaClip = parentDXDevice.EffectsManager.GetPixelShader(NoLightShaderName + "NoLightShader_Texture_AlphaClip.ps", true);
            }
            else
            {
                if (_pixelShaderTexture == null)
                    _pixelShaderTexture = parentDXDevice.EffectsManager.GetPixelShader(NoLightShaderName + "NoLightShader_Texture.ps", true);
            }
        }

        private void SetupConstantResources()
        {
            if (_perFrameCameraConstantsBuffer == null)
            {
                _perFrameCameraConstantsBufferData = new LightPacker.ShadowCameraData();
                // 80 bytes is the size of the ShadowCameraData that is uploaded to slot b0.
                _perFrameCameraConstantsBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "SolidColorEffect_perFrameCameraConstantsBuffer");
            }

            if (_perObjectConstantsBuffer == null)
            {
                _perObjectConstantsBufferData = new PerObjectConstants();
                _perObjectConstantsBuffer = parentDXDevice.CreateConstantBuffer(PerObjectConstants.SizeInBytes, "SolidColorEffect_perObjectConstantsBuffer");
            }
        }


        private void SetupOutlineBuffers()
        {
            if (_perObjectOutlineConstantsBuffer != null)
                return;

            _perObjectOutlineConstantsBufferData = new OutlineConstants();
            _perObjectOutlineConstantsBuffer = parentDXDevice.CreateConstantBuffer(OutlineConstants.SizeInBytes, "SolidColorEffect_perObjectOutlineConstantsBuffer");
        }

        private void SetupAlphaClipConstantBuffers()
        {
            if (_alphaClipBuffer != null)
                return;

            _alphaClipBufferData = new AlphaClipConstants();
            _alphaClipBuffer = parentDXDevice.CreateConstantBuffer(AlphaClipConstants.SizeInBytes, "SolidColorEffect_AlphaClipConstantBuffer");
        }

        #endregion

        #endregion


        /// <summary>
        /// Gets or sets bool value that indicates if Color property is used instead of model's color.
        /// </summary>
        public bool OverrideModelColor { get; set; }

        /// <summary>
        /// Gets or sets BlendState that overrides BlendState that could be requested by the current effect/material.
        /// </summary>
        public BlendState OverrideBlendState { get; set; }

        /// <summary>
        /// Gets or sets RasterizerState that overrides RasterizerState that could be requested by the current effect/material.
        /// </summary>
        public RasterizerState OverrideRasterizerState { get; set; }

        /// <summary>
        /// Gets or sets bool value that sets if pixel shader should premultiply output color with alpha channel color. This should help blending border pixels correctly.
        /// <para>Default value is true</para>
        /// </summary>
        public bool PremultiplyAlphaColors { get; set; }

        /// <summary>
        /// Gets or sets float value that specifies the thickness of the outlines. Value must be smaller or equal to 3. Smaller values are not shown correctly when high quality rendering is turned on.
        /// <para>Default value is 0.</para>
        /// </summary>
        public float OutlineThickness { get; set; }

        /// <summary>
        /// Gets or sets float value that specified depth bias. Depth bias move object depth values by specified amount. Positive value will move object closer to camera (this is usefull for outlines - negative bias also helps to remove small holes and artifacts on model edges). DepthBias is ignored when renderableGeometry's maxDepthValue is not null. DepthBias is in the range from -1 to 1 where 1/float.MaxValue is supported by hardware.
        /// <para>A reasonable value for OutlineThickness is from -0.001 to 0.01. 0 is used by default.</para>
        /// </summary>
        public float DepthBias { get; set; }

        /// <summary>
        /// When GetDepthMaxValue returns valid value (gets depth map from RenderableGeometry.GetDepthMaxValueFunc) and this property is sets to true, then we use shader implementation that move computed geometry depth so that
        /// we do not rewrite z values that are already written to depth buffer. If we do not do that, then we will rewrite Z-Values because rasterizer makes sure that outline is always nearer than the main object.
        /// </summary>
        public bool WriteMaxDepthValue { get; set; }

        /// <summary>
        /// Gets or sets bool value that indicates if AmbientLight added to Color.
        /// </summary>
        public bool AddAmbientColor { get; set; }


        /// <summary>
        /// Gets or sets Color that is used instead of model's materials when OverrideModelColor is set to true.
        /// </summary>
        public Color4 Color { get; set; }



        /// <summary>
        /// Gets the input elements that are required on the vertex buffer.
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType
        {
            get
            {
                // The outline vertex shader pushes vertices out along their normals, so it needs
                // normals. The plain shader needs only positions.
                if (OutlineThickness > 0)
                    return InputLayoutType.Position | InputLayoutType.Normal;
                
                return InputLayoutType.Position;
            }
        }


        public SolidColorEffect()
            : base(EffectName)
        {
            PremultiplyAlphaColors = true;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized)
                return;

            parentDXDevice = dxDevice;

            InitializeEffect();

            base.OnInitializeResources(dxDevice);
        }

        private void InitializeEffect()
        {
            SetupConstantResources();
        }


        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            if (!renderingContext.DXScene.IsOnMainRenderThread())
                throw new DXEngineException("SolidColorEffect does not support multi-threaded rendering can be only executed on the main rendering thread (the thread that was used to create the DXScene).");

            _dxDevice = renderingContext.DXScene.DXDevice; // renderingContext as shared DXDevices so the reference will be the same for all

            _renderingContext = renderingContext;
            _deviceContext = renderingContext.DeviceContext;
            _contextStatesManager = renderingContext.ContextStatesManager;

            // Shaders are released every frame and loaded again on demand by the Ensure methods.
            // This clears out a variant that was loaded for an outline setting that has since
            // changed.
            DisposeShaders();

            _viewProjectionMatrix = camera.GetViewProjection(); // View & Projection

            _perFrameCameraConstantsBufferData.ViewProjection = _viewProjectionMatrix;
            _perFrameCameraConstantsBufferData.LightPosition = camera.GetCameraPosition();
            // The far plane distance goes into the DepthBias field of the shared struct. The
            // layout is reused, so the shader reads this slot as the far plane.
            _perFrameCameraConstantsBufferData.DepthBias = camera.FarPlaneDistance;

            renderingContext.DeviceContext.UpdateSubresource(ref _perFrameCameraConstantsBufferData, _perFrameCameraConstantsBuffer);


            // Set ScaleToPixel
            float dpiScaleX = renderingContext.DXScene.DpiScaleX;
            // A NaN or non-positive DPI scale would make the outline thickness meaningless, so it
            // falls back to 1.
            if (Single.IsNaN(dpiScaleX) || dpiScaleX <= 0)
                dpiScaleX = 1;

            float dpiScaleY = renderingContext.DXScene.DpiScaleY;
            if (Single.IsNaN(dpiScaleY) || dpiScaleY <= 0)
                dpiScaleY = 1;

            // Size of one pixel as a fraction of the viewport. For example, with a DPI scale of
            // 1.5 and a width of 1200, the result is 0.00125.
            _viewportPixelSizeX = dpiScaleX / renderingContext.CurrentViewport.Width;
            _viewportPixelSizeY = dpiScaleY / renderingContext.CurrentViewport.Height;
            _supersamplingFactor = renderingContext.CurrentSupersamplingFactor;


            _ambientLightsColor = LightPacker.SumAmbientColor(lights);
            // A zero matrix never equals a real world matrix, so the first object of the frame
            // always uploads its matrix.
            _perObjectConstantsBufferData.WorldMatrix = Matrix.Zero; // force the next code to update world matrix
            _perObjectOutlineConstantsBufferData.WorldMatrix = Matrix.Zero; // force the next code to update world matrix

            _isPreviousWorldIdentity = false;
            _isPreviousOutlineWorldIdentity = false;
        }

        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            Color4 diffuseColor = Color; // all kinds of materials in Elvozo.DirectX.Materials implement IDiffuseMaterial or property basicMaterial.Color.
            bool hasTransparency = false;

            // Planar shadows must not be sent to the instanced or thick-line effects. They fall
            // through to the flat-color path.
            bool isRenderingInShadowMap = _renderingContext.CurrentRenderingStep.Name == "RenderPlanarShadows";

            // RenderInstancedObjectsPrimitive uses InstancedObjectsEffect to render instanced objects
            var renderableInstancedObjects = renderableGeometry as RenderableInstancedObjectsPrimitive;
            if (renderableInstancedObjects != null && renderableGeometry.IsVisible && !isRenderingInShadowMap) // IsVisible is false when this object is not in the view frustum (visible in current camera view)
            {
                if (_instancedObjectsEffect == null)
                    _instancedObjectsEffect = _renderingContext.DXDevice.EffectsManager.GetEffect<InstancedObjectsEffect>(createNewEffectInstanceIfNotFound: true, exactlyMatchType: true);

                if (_instancedObjectsEffect != null)
                {
                    // We need to call ApplyPerFrameSettings only once per frame.
                    // Here we need to make sure that it will be executed also when we render only instanced objects.
                    if (_instancedObjectsEffect.LastUsedFrameNumber != LastUsedFrameNumber)
                        _instancedObjectsEffect.ApplyPerFrameSettings(_renderingContext.UsedCamera, _renderingContext.DXScene.Lights, _renderingContext);

                    if (OverrideModelColor)
                    {
                        // to use our color - we must set DiffuseColor but also HasTransparency, and HasOnlyEmissiveColor properties as shown below

                        if (_standardMaterialForInstanceObjectColor == null)
                            _standardMaterialForInstanceObjectColor = new StandardMaterial();

                        diffuseColor = Color;

                        _standardMaterialForInstanceObjectColor.DiffuseColor = new Color3(diffuseColor.Red, diffuseColor.Green, diffuseColor.Blue);
                        _standardMaterialForInstanceObjectColor.Alpha = diffuseColor.Alpha;
                        _standardMaterialForInstanceObjectColor.HasTransparency = diffuseColor.Alpha < 1;
                        // HasOnlyEmissiveColor makes the instanced effect skip lighting, so the
                        // color is drawn exactly as given.
                        _standardMaterialForInstanceObjectColor.HasOnlyEmissiveColor = true;
                        
                        material = _standardMaterialForInstanceObjectColor;
                    }

                    bool useIndividualInstanceColor = renderableInstancedObjects.UseInstanceObjectColor;
                    // The flag on the shared primitive is switched off just for this call and then
                    // restored. The same order must be kept, because any exception in between
                    // would leave it false.
                    renderableInstancedObjects.UseInstanceObjectColor = false; // use the material color instead of individual instance colors

                    _instancedObjectsEffect.ApplyMaterial(material, renderableInstancedObjects);

                    renderableInstancedObjects.UseInstanceObjectColor = useIndividualInstanceColor;

                    return;
                }
            }


            // RenderThickLineVisualPrimitive uses ThickLineEffect to render thick lines
            var lineMaterial = material as LineMaterial;
            if (lineMaterial != null && renderableGeometry.IsVisible && !isRenderingInShadowMap)  // IsVisible is false when this object is not in the view frustum (visible in current camera view)
            {
                if (_thickLineEffect == null)
                    _thickLineEffect = _renderingContext.DXDevice.EffectsManager.GetEffect<ThickLineEffect>(createNewEffectInstanceIfNotFound: true, exactlyMatchType: true);

                if (_thickLineEffect != null)
                {
                    // We need to call ApplyPerFrameSettings only once per frame.
                    // Here we need to make sure that it will be executed also when we render only lines.
                    if (_thickLineEffect.LastUsedFrameNumber != LastUsedFrameNumber)
                        _thickLineEffect.ApplyPerFrameSettings(_renderingContext.UsedCamera, _renderingContext.DXScene.Lights, _renderingContext);

                    bool useOverrideColor = OverrideModelColor;
                    // The material is changed for the call and then restored, because line
                    // materials may be shared with other renderings.
                    Color4 storedLineColor = lineMaterial.LineColor;

                    if (useOverrideColor)
                        lineMaterial.LineColor = Color;

                    BlendState storedOverrideBlendState = _thickLineEffect.OverrideBlendState;

                    if (OverrideBlendState != null)
                        _thickLineEffect.OverrideBlendState = OverrideBlendState;

                    _thickLineEffect.ApplyMaterial(lineMaterial, renderableGeometry);

                    if (useOverrideColor)
                        lineMaterial.LineColor = storedLineColor;

                    if (OverrideBlendState != null)
                        _thickLineEffect.OverrideBlendState = storedOverrideBlendState;

                    return;
                }
            }


            IDiffuseMaterial diffuseMaterial;
            IDiffuseTextureMaterial diffuseTextureMaterial;
            SamplerState samplerState;

            bool useAlpha = false;
            bool useAlphaClip = false;
            bool useOutline = OutlineThickness > 0;
            bool setOutlineConstantsBuffer = false;

            if (OverrideModelColor)
            {
                hasTransparency = diffuseColor.Alpha < 1;
            }
            else
            {
                if (AddAmbientColor)
                    diffuseColor = new Color4(_ambientLightsColor.Red, _ambientLightsColor.Green, _ambientLightsColor.Blue, 1); // NoLight shader could have AmbientColor - so we use it from lights
                else
                    diffuseColor = Color4.Black;


                if (material is IDiffuseMaterial)
                {
                    diffuseMaterial = (IDiffuseMaterial)material;
                    diffuseColor = new Color4(diffuseColor.Red + diffuseMaterial.DiffuseColor.Red,
                                              diffuseColor.Green + diffuseMaterial.DiffuseColor.Green,
                                              diffuseColor.Blue + diffuseMaterial.DiffuseColor.Blue,
                                              diffuseMaterial.Alpha);

                    if (diffuseMaterial.HasTransparency)
                        hasTransparency = true;
                }

                // Textures are ignored while drawing outlines, because the outline shader has no
                // texture input.
                if (!useOutline && material is IDiffuseTextureMaterial)
                {
                    diffuseTextureMaterial = (IDiffuseTextureMaterial)material;

                    if (diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures.Length > 0 && diffuseTextureMaterial.DiffuseTextures[0] != null)
                    {
                        if (diffuseTextureMaterial.SamplerStates != null && diffuseTextureMaterial.SamplerStates.Length > 0)
                            samplerState = diffuseTextureMaterial.SamplerStates[0];
                        else
                            samplerState = _renderingContext.CommonStates.WrapSampler;

                        _contextStatesManager.SetSamplerState(samplerState, 0);
                        _contextStatesManager.SetPixelShaderResource(diffuseTextureMaterial.DiffuseTextures[0], 0);

                        // useAlpha here means "use the texture shaders". It does not by itself
                        // turn on transparent blending.
                        useAlpha = true;

                        if (diffuseTextureMaterial.AlphaClipThreshold > 0)
                        {
                            // Alpha Clip Texture
                            SetupAlphaClipConstantBuffers();

                            // The alpha clip buffer is uploaded only when the threshold changes.
                            // The cached value persists across frames.
                            if (_alphaClipBufferData.Threshold != diffuseTextureMaterial.AlphaClipThreshold)
                            {
                                _alphaClipBufferData.Threshold = diffuseTextureMaterial.AlphaClipThreshold;
                                _deviceContext.UpdateSubresource(ref _alphaClipBufferData, _alphaClipBuffer);
                            }
                            useAlphaClip = true;
                        }
                    }
                }

                var emissiveMaterial = material as IEmissiveMaterial;
                if (emissiveMaterial != null)
                {
                    diffuseColor = new Color4(diffuseColor.Red + emissiveMaterial.EmissiveColor.Red,
                                              diffuseColor.Green + emissiveMaterial.EmissiveColor.Green,
                                              diffuseColor.Blue + emissiveMaterial.EmissiveColor.Blue, diffuseColor.Alpha);
                }
            }

            var twoSidedMaterial = material as ITwoSidedMaterial;
            bool isTwoSided  = twoSidedMaterial != null && twoSidedMaterial.IsTwoSided;


            if (hasTransparency && PremultiplyAlphaColors)
            {
                // Premultiply color with alpha color
                float alphaValue = diffuseColor.Alpha;
                // The blend state for transparency is PremultipliedAlphaBlend, so RGB must be
                // multiplied by alpha. For example, (1, 0.5, 0, 0.5) becomes (0.5, 0.25, 0, 0.5).
                diffuseColor = new Color4(diffuseColor.Red * alphaValue, diffuseColor.Green * alphaValue, diffuseColor.Blue * alphaValue, alphaValue);
            }

            // Clamp colors
            if (diffuseColor.Alpha < 0) diffuseColor.Alpha = 0; 
            else if (diffuseColor.Alpha > 1) diffuseColor.Alpha = 1;

            if (diffuseColor.Red < 0) diffuseColor.Red = 0;
            else if (diffuseColor.Red > 1) diffuseColor.Red = 1;

            if (diffuseColor.Green < 0) diffuseColor.Green = 0;
            else if (diffuseColor.Green > 1) diffuseColor.Green = 1;

            if (diffuseColor.Blue < 0) diffuseColor.Blue = 0;
            else if (diffuseColor.Blue > 1) diffuseColor.Blue = 1;

            if (useOutline)
            {
                SetupOutlineBuffers();

                if (_perObjectOutlineConstantsBufferData.Color3 != diffuseColor)
                {
                    _perObjectOutlineConstantsBufferData.Color3 = diffuseColor;
                    setOutlineConstantsBuffer = true;
                }

                int writeMaxDepthValue = WriteMaxDepthValue ? 1 : 0;

                if (_perObjectOutlineConstantsBufferData.WriteMaxDepth != writeMaxDepthValue)
                {
                    _perObjectOutlineConstantsBufferData.WriteMaxDepth = writeMaxDepthValue;
                    setOutlineConstantsBuffer = true;
                }

                if (_perObjectOutlineConstantsBufferData.DepthBias2 != DepthBias)
                {
                    _perObjectOutlineConstantsBufferData.DepthBias2 = DepthBias;
                    setOutlineConstantsBuffer = true;
                }

                // Thickness is given in device-independent pixels and turned into a viewport
                // fraction. For example, 2 × supersampling of 2 × 0.00125 gives 0.005.
                float outlineThickness = OutlineThickness * _supersamplingFactor;

                float thicknessX = outlineThickness * _viewportPixelSizeX;
                float thicknessY = outlineThickness * _viewportPixelSizeY;

                if (_perObjectOutlineConstantsBufferData.ThicknessX != thicknessX || _perObjectOutlineConstantsBufferData.ThicknessY != thicknessY)
                {
                    _perObjectOutlineConstantsBufferData.ThicknessX = thicknessX;
                    _perObjectOutlineConstantsBufferData.ThicknessY = thicknessY;
                    setOutlineConstantsBuffer = true;
                }

                // Set WorldMatrix constant buffer
                if (renderableGeometry.IsWorldMatrixIdentity)
                {
                    if (!_isPreviousOutlineWorldIdentity)
                    {
                        _perObjectOutlineConstantsBufferData.WorldMatrix = Matrix.Identity;
                        _isPreviousOutlineWorldIdentity = true;
                        setOutlineConstantsBuffer = true;
                    }
                }
                else
                {
                    // A different matrix is uploaded only if it differs from the cached one. The
                    // check also runs after an identity object, because the cached matrix then
                    // holds identity.
                    if (!CommonUtils.CompareMatricesFast(ref _perObjectOutlineConstantsBufferData.WorldMatrix, ref renderableGeometry.WorldMatrix) || _isPreviousOutlineWorldIdentity)
                    {
                        _perObjectOutlineConstantsBufferData.WorldMatrix = renderableGeometry.WorldMatrix;
                        setOutlineConstantsBuffer = true;
                    }

                    _isPreviousOutlineWorldIdentity = false;
                }

                if (setOutlineConstantsBuffer)
                    _deviceContext.UpdateSubresource(ref _perObjectOutlineConstantsBufferData, _perObjectOutlineConstantsBuffer);

                _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectOutlineConstantsBuffer, slot: 2); // register b2
            }
            else
            {
                // The buffer may be missing if this runs before initialization, so it is created
                // lazily.
                SetupConstantResources();

                if (_perObjectConstantsBufferData.Color2 != diffuseColor)
                {
                    _perObjectConstantsBufferData.Color2 = diffuseColor;
                    // The outline flag is reused here to mean "the per-object buffer is dirty".
                    setOutlineConstantsBuffer = true;
                }


                if (renderableGeometry.IsWorldMatrixIdentity)
                {
                    if (!_isPreviousWorldIdentity)
                    {
                        _perObjectConstantsBufferData.WorldMatrix = Matrix.Identity;
                        _isPreviousWorldIdentity = true;
                        setOutlineConstantsBuffer = true;
                    }
                }
                else
                {
                    if (!CommonUtils.CompareMatricesFast(ref _perObjectConstantsBufferData.WorldMatrix, ref renderableGeometry.WorldMatrix) || _isPreviousWorldIdentity)
                    {
                        _perObjectConstantsBufferData.WorldMatrix = renderableGeometry.WorldMatrix;
                        setOutlineConstantsBuffer = true;
                    }

                    _isPreviousWorldIdentity = false;
                }

                if (setOutlineConstantsBuffer)
                    _deviceContext.UpdateSubresource(ref _perObjectConstantsBufferData, _perObjectConstantsBuffer);

                _contextStatesManager.SetVertexShaderConstantBuffer(_perObjectConstantsBuffer, slot: 2); // register b2
            }


            // Slot b0 holds the view-projection matrix, camera position and far plane, all set
            // once per frame.
            _contextStatesManager.SetVertexShaderConstantBuffer(_perFrameCameraConstantsBuffer, 0);

            if (useAlpha)
            {
                EnsureTextureShaders(useAlphaClip);

                if (_vertexShaderTexture != null)
                {
                    _contextStatesManager.InputLayout = _inputLayoutTexture.Resource;
                    _contextStatesManager.VertexShader = _vertexShaderTexture.Resource;
                }

                if (useAlphaClip)
                {
                    if (_pixelShaderTextureAlphaClip != null)
                    {
                        // The alpha clip threshold goes to pixel shader b2. The per-object data
                        // uses vertex shader b2, which is a separate register set.
                        _contextStatesManager.SetPixelShaderConstantBuffer(_alphaClipBuffer, slot: 2); // register b2
                        _contextStatesManager.PixelShader = _pixelShaderTextureAlphaClip.Resource;
                    }
                }
                else
                {
                    if (_pixelShaderTexture != null)
                        _contextStatesManager.PixelShader = _pixelShaderTexture.Resource;
                }
            }
            else
            {
                EnsureShadersSource(OutlineThickness);

                if (useOutline)
                {
                    if (_inputLayoutOutline != null)
                    {
                        _contextStatesManager.InputLayout = _inputLayoutOutline.Resource;
                        _contextStatesManager.VertexShader = _vertexShaderOutline.Resource;
                    }
                }
                else
                {
                    if (_vertexShader != null)
                    {
                        _contextStatesManager.InputLayout = _inputLayout.Resource;
                        _contextStatesManager.VertexShader = _vertexShader.Resource;
                    }
                }

                if (_pixelShader != null)
                    _contextStatesManager.PixelShader = _pixelShader.Resource;
            }


            _contextStatesManager.GeometryShader = null;


            bool isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;
            RasterizerState rasterizerState;

            if (OverrideRasterizerState != null)
            {
                rasterizerState = OverrideRasterizerState;
            }
            else
            {
                if (renderableGeometry.IsBackFaceMaterial)
                    isFrontCounterClockwise = !isFrontCounterClockwise; // this will swap the rasterizerState.CullMode

                // Outlines reverse the culling so that only back faces are drawn. The expanded
                // back shell then shows around the object as its outline.
                if (useOutline)
                    isFrontCounterClockwise = !isFrontCounterClockwise;

                if (isTwoSided)
                    rasterizerState = parentDXDevice.CommonStates.CullNone;
                else
                    rasterizerState = isFrontCounterClockwise ? parentDXDevice.CommonStates.CullClockwise : parentDXDevice.CommonStates.CullCounterClockwise;
            }

            // The winding flag is passed along as well, so the states manager knows the effective
            // front face.
            _contextStatesManager.SetRasterizerState(rasterizerState, isFrontCounterClockwise);

            if (OverrideBlendState != null)
            {
                _contextStatesManager.BlendState = OverrideBlendState;
            }
            else
            {
                if (hasTransparency)
                    _contextStatesManager.BlendState = _dxDevice.CommonStates.PremultipliedAlphaBlend;
                else
                    _contextStatesManager.BlendState = _dxDevice.CommonStates.Opaque;
            }
        }


        public override void PreloadShaders()
        {
            // Preload all shaders that could be used in ApplyMaterial
            EnsureShadersSource(0); // 0 - no outline
            // Any value greater than 0 also loads the outline vertex shader.
            EnsureShadersSource(1); // 1 - with outline

            EnsureTextureShaders(false); // without alpha
            EnsureTextureShaders(true); // with alpha
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisposeShaders();

                    DisposeHelper.DisposeAndNullify(ref _perFrameCameraConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _perObjectConstantsBuffer);

                    DisposeHelper.DisposeAndNullify(ref _alphaClipBuffer);

                    DisposeHelper.DisposeAndNullify(ref _perObjectOutlineConstantsBuffer);

                    if (_instancedObjectsEffect != null)
                    {
                        _instancedObjectsEffect.Dispose();
                        _instancedObjectsEffect = null;
                    }

                    if (_standardMaterialForInstanceObjectColor != null)
                    {
                        _standardMaterialForInstanceObjectColor.Dispose();
                        _standardMaterialForInstanceObjectColor = null;
                    }

                    if (_thickLineEffect != null)
                    {
                        _thickLineEffect.Dispose();
                        _thickLineEffect = null;
                    }

                    _dxDevice = null;
                    _deviceContext = null;
                    _contextStatesManager = null;
                    _renderingContext = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void DisposeShaders()
        {
            DisposeHelper.DisposeAndNullify(ref _vertexShader);
            DisposeHelper.DisposeAndNullify(ref _pixelShader);
            DisposeHelper.DisposeAndNullify(ref _inputLayout);

            DisposeHelper.DisposeAndNullify(ref _vertexShaderTexture);
            DisposeHelper.DisposeAndNullify(ref _pixelShaderTexture);
            DisposeHelper.DisposeAndNullify(ref _pixelShaderTextureAlphaClip);
            DisposeHelper.DisposeAndNullify(ref _inputLayoutTexture);


            DisposeHelper.DisposeAndNullify(ref _vertexShaderOutline);
            DisposeHelper.DisposeAndNullify(ref _inputLayoutOutline);
        }
    }
}
