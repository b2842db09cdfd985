/*
 * Renders instanced-object primitives through one lazily created SuperInstancedShader.
 * OnApplyPerFrameSettings must run first, on the main render thread: it records the scene's shader
 * quality and the context states manager, creates the shader if needed and passes the camera and
 * lights to it. ApplyMaterial then uses those stored fields for each primitive to choose color
 * source, culling, shader quality and emissive mode. PreloadShaders can create the shader before
 * the first frame, and Dispose releases it.
 */
using System.Collections.Generic;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Shaders;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// InstancedObjectsEffect.
    /// </summary>
    public class InstancedObjectsEffect : Effect
    {
        /// <summary> EffectName </summary>
        public const string EffectName = "InstancedObjectsEffect";

        /// <summary>
        /// Null until per-frame settings or PreloadShaders create it, and again after Dispose.
        /// </summary>
        private SuperInstancedShader _instancedObjectsShader;
        /// <summary>
        /// Scene-level quality stored each frame; a material's own preferred quality can override
        /// it in ApplyMaterial.
        /// </summary>
        private bool _useHighQualityShader;

        /// <summary>
        /// Taken from the rendering context each frame, so ApplyMaterial needs a preceding
        /// per-frame call before it can set rasterizer state.
        /// </summary>
        private ContextStatesManager _contextStatesManager;

        /// <summary>
        /// InstancedObjectsEffect constructor
        /// </summary>
        public InstancedObjectsEffect() : base(EffectName)
        {
            
        }


        /// <summary>
        /// RequiredInputLayoutType
        /// </summary>
        public override InputLayoutType RequiredInputLayoutType
        {
            // Only positions and normals are requested, with no texture coordinates.
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }
        

        /// <summary>
        /// OnInitializeResources
        /// </summary>
        /// <param name="dxDevice">dxDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Repeated initialization returns early and keeps the first device.
            if (IsInitialized)
                return;

            // The device is kept because the shader is created later, on first use.
            parentDXDevice = dxDevice;

            // Call base.OnInitializeResources(dxDevice); as the last command to set isInitialized field.
            base.OnInitializeResources(dxDevice);
        }

        /// <summary>
        /// OnApplyPerFrameSettings
        /// </summary>
        /// <param name="camera">camera</param>
        /// <param name="lights">lights</param>
        /// <param name="renderingContext">renderingContext</param>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // The per-frame values live in instance fields shared with ApplyMaterial, so calls
            // from any thread other than the scene's main render thread throw.
            if (!renderingContext.DXScene.IsOnMainRenderThread())
                throw new DXEngineException("InstancedObjectsEffect does not support multi-threaded rendering " +
                                                   "can be only executed on the main rendering thread " +
                                                   "(the thread that was used to create the DXScene).");

            _useHighQualityShader = IsUsingPerPixelShader(renderingContext.DXScene.ShaderQuality);
            _contextStatesManager = renderingContext.ContextStatesManager;
            
            // The shader is created on the first frame unless PreloadShaders already made it.
            if (_instancedObjectsShader == null)
            {
                _instancedObjectsShader = new SuperInstancedShader();
                _instancedObjectsShader.InitializeResources(parentDXDevice);
            }

            _instancedObjectsShader.ApplyPerFrameSettings(camera, lights, renderingContext);
        }

        /// <summary>
        /// ApplyMaterial
        /// </summary>
        /// <param name="material">material</param>
        /// <param name="renderableGeometry">renderableGeometry</param>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // Null for any other primitive type, which then gets the defaults in the else branch.
            var instancedObsjPrimitive = renderableGeometry as RenderableInstancedObjectsPrimitive;

            bool useObjectColor;
            bool useScreenSpaceScaling;
            bool useInstanceIdColor;

            if (instancedObsjPrimitive != null)
            {
                useObjectColor = instancedObsjPrimitive.UseInstanceObjectColor;
                useScreenSpaceScaling = instancedObsjPrimitive.UseScreenSpaceScaling;
                useInstanceIdColor = instancedObsjPrimitive.UseInstanceIdColor;

                // When both flags are set, the instance id color wins and the object color is
                // turned off.
                if (useInstanceIdColor)
                    useObjectColor = false;
            }
            else
            {
                // Other primitives use the object color, with no screen-space scaling and no id
                // color.
                useObjectColor = true;
                useScreenSpaceScaling = false;
                useInstanceIdColor = false;
            }

            var diffuseMaterial = material as IDiffuseMaterial;
            // Transparent diffuse materials ask for per-pixel shading; for example, Alpha 0.5
            // gives true, and a non-diffuse material gives false.
            var usePerPixelShading = diffuseMaterial != null && (diffuseMaterial.HasTransparency || diffuseMaterial.Alpha < 1);

            _instancedObjectsShader.SetMaterialConstantBuffer(material, renderableGeometry, useObjectColor, usePerPixelShading);

            bool setIsFrontCounterClockwise = renderableGeometry.IsFrontCounterClockwise;
            // A back-face material flips the winding so its triangles are the ones kept.
            if (renderableGeometry.IsBackFaceMaterial)
                setIsFrontCounterClockwise = !setIsFrontCounterClockwise; // If Material is on backside, invert IsFrontCounterclockwise

            // Example: IsFrontCounterClockwise true on a front material selects CullClockwise; the
            // same geometry with a back-face material selects CullCounterClockwise.
            RasterizerState rasterizerState = setIsFrontCounterClockwise
                                                  ? parentDXDevice.CommonStates.CullClockwise     // CullClockwise with not-inverted normals creates front-faced triangles
                                                  : parentDXDevice.CommonStates.CullCounterClockwise; // CullCounterClockwise with not-inverted normals creates back-faced triangles


            _contextStatesManager.SetRasterizerState(rasterizerState, setIsFrontCounterClockwise);


            // We can override with defined shader quality in materials
            bool setUseHighQualityShader;
            // A scene at High quality with a material preferring a level other than High or
            // VeryHigh gives false here.
            if (material.PreferedShaderQuality != ShaderQuality.Default)
                setUseHighQualityShader = IsUsingPerPixelShader(material.PreferedShaderQuality);
            else
                setUseHighQualityShader = _useHighQualityShader;
            
            // If material is Emissive (to have self light) we use only simple drawing that does not use lights.
            var emissiveMaterial = material as IEmissiveMaterial;
            // True only when the material implements IEmissiveMaterial and reports only an
            // emissive color.
            var setIsMaterialEmissive = emissiveMaterial != null && emissiveMaterial.HasOnlyEmissiveColor;

            _instancedObjectsShader.ApplyShaders(setUseHighQualityShader, setIsMaterialEmissive, useScreenSpaceScaling, useInstanceIdColor);
        }


        /// <summary>
        /// PreloadShaders
        /// </summary>
        public override void PreloadShaders()
        {
            // Relies on parentDXDevice set by OnInitializeResources.
            if (_instancedObjectsShader == null)
            {
                _instancedObjectsShader = new SuperInstancedShader();
                _instancedObjectsShader.InitializeResources(parentDXDevice);
            }
        }
        
        /// <summary>
        /// IsUsingPerPixelShader
        /// </summary>
        /// <param name="shaderQuality">shaderQuality</param>
        /// <returns>bool</returns>
        public static bool IsUsingPerPixelShader(ShaderQuality shaderQuality)
        {
            // Only High and VeryHigh count as per-pixel; every other quality, including Default,
            // returns false.
            return (shaderQuality == ShaderQuality.High || shaderQuality == ShaderQuality.VeryHigh);
        }
         
        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose(bool disposing)
        {
            // The finally block runs the base disposal even if disposing the shader throws.
            try
            {
                if (disposing)
                {
                    if (_instancedObjectsShader != null)
                    {
                        _instancedObjectsShader.Dispose();
                        // Clearing the field keeps a second Dispose call from disposing the same
                        // shader again.
                        _instancedObjectsShader = null;
                    }

                    _contextStatesManager = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
