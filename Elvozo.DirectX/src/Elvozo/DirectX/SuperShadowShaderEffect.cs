using System.Collections.Generic;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.PostProcessing;
using Elvozo.DirectX.Shaders;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Effects;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SuperShadowShaderEffect is a combination of SuperShader and PhysicallyBasedRenderingEffect - that contains special methods to support shadow mapping.
    /// </summary>
    public class SuperShadowShaderEffect : Effect
    {
        private static readonly object _logCategory;

        /// <summary>
        /// EffectName
        /// </summary>
        public const string EffectName = "SuperShadowShaderEffect";
        
        private SuperShader _superShader;

        /// <summary>
        /// Per-frame inputs are cached so the PBR and instanced shaders can be initialized lazily
        /// in ApplyMaterial, which only receives the material and geometry.
        /// </summary>
        private ICamera _camera;
        private IList<ILight> _scenelights;
        private RenderingContext _renderingContext;

        private SuperInstancedShader _superInstancedShader;
        private PhysicallyBasedRenderingEffect _physicallyBasedRenderingEffect;

        /// <summary>
        /// Frame numbers ensure that ApplyPerFrameSettings runs at most once per frame for each
        /// lazily used shader.
        /// </summary>
        private int _superInstancedShaderFrameNumber;
        private int _physicallyBasedRenderingFrameNumber;


        /// <summary>
        /// RequiredInputLayoutType
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        /// <summary>
        /// Initializes a new SuperShadowShaderEffect instance.
        /// </summary>
        public SuperShadowShaderEffect()
            : base(EffectName)
        {
        }

        /// <summary>
        /// OnInitializeResources
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (this.IsInitialized)
                return;

            // Takes the SuperShader from a StandardEffect and then disposes that effect, so this
            // effect is the one that ends up owning and disposing the shader.
            var standardEffect = dxDevice.EffectsManager.GetEffect<StandardEffect>(createNewEffectInstanceIfNotFound: true, exactlyMatchType: true);
            if (standardEffect != null)
            {
                _superShader = standardEffect.GetSuperShader(); // Steal instance of SuperShader from StandardEffect
                standardEffect.Dispose();
            }
        }

        /// <summary>
        /// PreloadShaders
        /// </summary>
        public override void PreloadShaders()
        {
            if (_superShader == null)
                return;

            _superShader.PreloadShaders();
        }


        /// <summary>
        /// Method is similar to PhysicallyBasedRenderingEffect.SetShadowMappingParameters(), but it instead works with all buildin shaders (under _superShader).
        /// 
        /// For more info see PhysicallyBasedRenderingEffect.SetShadowMappingParameters()
        /// </summary>
        /// <param name="shadowLightsData">array of ShadowLightData items</param>
        /// <param name="shadowThreshold">shadow threshold</param>
        /// <param name="renderingContext">RenderingContext</param>
        public void SetShadowMappingParameters(ShadowLightData[] shadowLightsData, float shadowThreshold, RenderingContext renderingContext)
        {
            // Overload that uses a shadow depth bias of 0.
            SetShadowMappingParameters(shadowLightsData, shadowThreshold, 0, renderingContext);
        }


        /// <summary>
        /// Method is similar to PhysicallyBasedRenderingEffect.SetShadowMappingParameters(), but it instead works with all buildin shaders (under _superShader).
        /// 
        /// For more info see PhysicallyBasedRenderingEffect.SetShadowMappingParameters()
        /// </summary>
        /// <param name="shadowLightsData">array of ShadowLightData items</param>
        /// <param name="shadowThreshold">shadow threshold</param>
        /// <param name="shadowDepthBias">shadow depth bias</param>
        /// <param name="renderingContext">RenderingContext</param>
        public void SetShadowMappingParameters(ShadowLightData[] shadowLightsData, float shadowThreshold, float shadowDepthBias, RenderingContext renderingContext)
        {
            // Threshold and bias must be set before SetShadowMappingParameters, so the shader
            // parameters match the same frame.
            _superShader.ShadowThreshold = shadowThreshold;
            _superShader.ShadowDepthBias = shadowDepthBias;

            _superShader.SetShadowMappingParameters(shadowLightsData, renderingContext);


            if (_physicallyBasedRenderingEffect == null)
                _physicallyBasedRenderingEffect = renderingContext.DXDevice.EffectsManager.GetEffect<PhysicallyBasedRenderingEffect>(false, true);

            if (_physicallyBasedRenderingEffect != null)
            {
                _physicallyBasedRenderingEffect.ShadowThreshold = shadowThreshold;
                _physicallyBasedRenderingEffect.ShadowDepthBias = shadowDepthBias;

                _physicallyBasedRenderingEffect.SetShadowMappingParameters(shadowLightsData, renderingContext);
            }
        }

        /// <summary>
        /// OnApplyPerFrameSettings
        /// </summary>
        /// <param name="camera">ICamera</param>
        /// <param name="lights">IList{ILight}</param>
        /// <param name="renderingContext">RenderingContext</param>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            _camera = camera;
            _scenelights = lights;
            _renderingContext = renderingContext;

            _superShader.ApplyPerFrameSettings(camera, lights, renderingContext);
        }

        /// <summary>
        /// ApplyMaterial
        /// </summary>
        /// <param name="material">Material</param>
        /// <param name="renderableGeometry">RenderableGeometry</param>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            var superInstancedShaderGeometry = renderableGeometry as RenderableInstancedObjectsPrimitive;

            if (superInstancedShaderGeometry == null) // Standard renderable object
            {
                // Check if physically based shader is defined
                if (material.Effect is PhysicallyBasedRenderingEffect && _physicallyBasedRenderingEffect != null)
                {
                    // We need to initialize _physicallyBasedRenderingEffect (similar to how SuperShader.ApplyPerFrameSettings() would be called)
                    if (_renderingContext != null && _physicallyBasedRenderingFrameNumber != _renderingContext.FrameNumber)
                    {
                        _physicallyBasedRenderingEffect.ApplyPerFrameSettings(_camera, _scenelights, _renderingContext);
                        _physicallyBasedRenderingFrameNumber = _renderingContext.FrameNumber;
                    }

                    _physicallyBasedRenderingEffect.ApplyMaterial(material, renderableGeometry);
                }
                else
                {
                    _superShader.ApplyMaterial(material, renderableGeometry);
                }

                return;
            }

            
            // Instanced object
            if (_renderingContext == null)
                return;


            if (_superInstancedShader == null)
            {
                _superInstancedShader = new SuperInstancedShader();
                _superInstancedShader.InitializeResources(parentDXDevice);
            }

            // We need to initialize _superInstancedShader (similar to how SuperShader.ApplyPerFrameSettings() would be called)
            if (_renderingContext != null && _superInstancedShaderFrameNumber != _renderingContext.FrameNumber)
            {
                _superInstancedShader.ApplyPerFrameSettings(_camera, _scenelights, _renderingContext);
                _superInstancedShaderFrameNumber = _renderingContext.FrameNumber;
            }
            

            bool isDiffuseMaterialWithAlpha = material is IDiffuseMaterial && (material as IDiffuseMaterial).Alpha < 1;

            _superInstancedShader.SetMaterialConstantBuffer(material, renderableGeometry, superInstancedShaderGeometry.UseInstanceObjectColor, isDiffuseMaterialWithAlpha);



            // Culling
            bool isFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;
            // A back-face material swaps the winding, so the opposite faces are culled.
            if (renderableGeometry.IsBackFaceMaterial)
                isFrontCounterClockwise = !isFrontCounterClockwise;

            var rasterizerState = isFrontCounterClockwise ? parentDXDevice.CommonStates.CullClockwise : parentDXDevice.CommonStates.CullCounterClockwise;
            _renderingContext.ContextStatesManager.SetRasterizerState(rasterizerState, isFrontCounterClockwise);


            ShaderQuality effectiveShaderQuality;

            // Use shader quality from material if set
            if (material.PreferedShaderQuality != ShaderQuality.Default)
                effectiveShaderQuality = material.PreferedShaderQuality;
            else
                effectiveShaderQuality = _renderingContext.DXScene.ShaderQuality; // if the material does not define preferred shader quality, then use the global quality

            bool usePerPixelLighting = InstancedObjectsEffect.IsUsingPerPixelShader(effectiveShaderQuality);

            _superInstancedShader.ApplyShaders(usePerPixelLighting);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (_superShader != null)
                {
                    _superShader.Dispose();
                    _superShader = null;
                }

                if (_superInstancedShader != null)
                {
                    _superInstancedShader.Dispose();
                    _superInstancedShader = null;
                }

                if (_physicallyBasedRenderingEffect != null)
                {
                    _physicallyBasedRenderingEffect.Dispose();
                    _physicallyBasedRenderingEffect = null;
                }
            }
        }
    }
}
