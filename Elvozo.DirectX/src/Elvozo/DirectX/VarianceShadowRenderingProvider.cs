/*
 * Inserts variance shadow mapping into a DXScene's list of rendering steps and holds its settings
 * (map size, blur size, threshold, bias). InitializeRenderingSteps builds a group that prepares
 * the targets, renders shadow casters into the depth map, blurs it and restores the back buffer,
 * placed right after the scene's initialize step. It also adds a step that draws objects which do
 * not receive shadows, placed before the main object-rendering step. Calling it again first
 * removes and disposes the steps from the previous call. At Low shader quality nothing is created,
 * and Dispose takes the steps out of their lists and disposes them.
 */
using System;
using System.Linq;
using Elvozo.DirectX.Lights;
using Buffer = SharpDX.Direct3D11.Buffer;
using Viewport = SharpDX.Viewport;


namespace Elvozo.DirectX
{

    /// <summary>
    /// Variance Shadow Mapping Provider
    /// </summary>
    public class VarianceShadowRenderingProvider : ShadowRenderingProviderBase
    {
        private static object _staticLockObject;

        /// <summary>
        /// Side length in texels of the square shadow map; the constructor sets 512.
        /// </summary>
        private int _shadowMapSize;
        private int _shadowDepthBluringSize;
        private float _shadowThreshold;
        private float _shadowDepthBias;


        /// <summary>
        /// Names given to the created steps, which other code can use to look them up in the
        /// scene's list.
        /// </summary>
        public const string ShadowDepthMapRenderingStepsGroupName = "ShadowDepthMapRenderingStepsGroup";
        public const string PrepareVarianceShadowMappingRenderingStepsName = "PrepareVarianceShadowMapping";
        public const string RenderShadowDepthRenderingStepName = "RenderShadowDepthMap";
        public const string DepthBlurPostProcessingRenderingStepName = "BlurShadowDepthMap";
        public const string ChangeRenderTargetRenderingStepName = "ChangeRenderTargetFromShadowDepth";
        public const string RenderNonShadowObjectsRenderingStepName = "RenderNonShadowObjects";

        /// <summary>
        /// The setter only stores a changed value; nothing here rebuilds the steps.
        /// </summary>
        public int ShadowMapSize
        {
            get => _shadowMapSize;
            set
            {
                if (_shadowMapSize == value)
                {
                    return;
                }

                _shadowMapSize = value;
            }
        }

        public int ShadowDepthBluringSize
        {
            get => _shadowDepthBluringSize;
            set
            {
                if (_shadowDepthBluringSize == value)
                {
                    return;
                }

                _shadowDepthBluringSize = value;
            }
        }

        public float ShadowThreshold
        {
            get => _shadowThreshold;
            set => _shadowThreshold = value;
        }

        /// <summary>
        /// Forwards both ways to ShadowThreshold.
        /// </summary>
        [Obsolete("ShadowTreshold is obsolete because of a spelling mistake. Please use the ShadowThreshold instead.")]
        public float ShadowTreshold { get => ShadowThreshold ; set => ShadowThreshold = value; }


        public float ShadowDepthBias { get => _shadowDepthBias ; set => _shadowDepthBias = value; }

        /// <summary>
        /// All step properties stay null until InitializeRenderingSteps runs at a quality above
        /// Low, and Dispose sets them back to null.
        /// </summary>
        public RenderingStepsGroup? ShadowRenderingStepsGroup { get; private set; }
        public PrepareVarianceShadowMappingRenderingStep? PrepareShadowDepthRenderingStep { get; private set; }
        public RenderObjectsRenderingStep? RenderShadowDepthRenderingStep { get; private set; }
        public RenderPostProcessingRenderingStep? DepthBlurPostProcessingRenderingStep { get; private set; }

        public ChangeBackBufferRenderingStep? ChangeBackBufferRenderingStep { get; private set; }

        public RenderObjectsRenderingStep? RenderNonShadowObjectsRenderingStep { get; private set; }



        /// <summary>
        /// ShadowDepthBias is left at its default of 0.
        /// </summary>
        public VarianceShadowRenderingProvider()
        {
            ShadowThreshold = 0.2f;
            ShadowMapSize = 512;
            ShadowDepthBluringSize = 4;
        }


        protected override void CreateResources(DXScene dxScene)
        {
        }

        protected override void InitializeRenderingSteps(DXScene dxScene)
        {
            // Returns before touching any steps, so steps from an earlier call are neither removed
            // nor replaced.
            if (dxScene.ShaderQuality == ShaderQuality.Low)
            {
                // Variance shadow requires higher quality
                return;
            }

            // Without this cleanup, a second call would insert a second group into the scene.
            if (ShadowRenderingStepsGroup is not null)
            {
                // Clear old shadow steps            
                ShadowRenderingStepsGroup.Children.Clear();
                dxScene.RenderingSteps.Remove(ShadowRenderingStepsGroup);
                ShadowRenderingStepsGroup.Dispose();
                PrepareShadowDepthRenderingStep?.Dispose();
                RenderShadowDepthRenderingStep?.Dispose();
                DepthBlurPostProcessingRenderingStep?.Dispose();
                ChangeBackBufferRenderingStep?.Dispose();
            }

            PrepareShadowDepthRenderingStep = new PrepareVarianceShadowMappingRenderingStep(PrepareVarianceShadowMappingRenderingStepsName, this, "Prepares render targets for variance shadow depth rendering");
            RenderShadowDepthRenderingStep  = new RenderObjectsRenderingStep(RenderShadowDepthRenderingStepName, "Render shadow depth map - render objects from the light perspective to create shadow depth map");
            // The depth pass draws only objects with IsCastingShadow set.
            RenderShadowDepthRenderingStep.FilterObjectsFunction = RenderObjectFilterFunction;

            DepthBlurPostProcessingRenderingStep = new RenderPostProcessingRenderingStep(DepthBlurPostProcessingRenderingStepName, "Blur shadow depth map");
            ChangeBackBufferRenderingStep = new ChangeBackBufferRenderingStep(ChangeRenderTargetRenderingStepName, "Change render targets from shadow depth rendering to rendering 3D scene.");

            //Create rendering steps group
            ShadowRenderingStepsGroup = new RenderingStepsGroup(ShadowDepthMapRenderingStepsGroupName, dxScene.RenderingSteps, "ShadowDepthMapRenderingStepsGroup defines rendering steps that render the shadow depth map and process it with blur post process.");
            // The order of the children is the order they run: set the shadow targets, draw depth,
            // blur, then switch back to the back buffer before the scene itself is drawn.
            ShadowRenderingStepsGroup.Children.Add(PrepareShadowDepthRenderingStep);
            ShadowRenderingStepsGroup.Children.Add(RenderShadowDepthRenderingStep);
            ShadowRenderingStepsGroup.Children.Add(DepthBlurPostProcessingRenderingStep);
            ShadowRenderingStepsGroup.Children.Add(ChangeBackBufferRenderingStep);

            // Runs after all four children, so the statistics cover the whole shadow pass.
            ShadowRenderingStepsGroup.AfterRunningStep += (_, _) =>
            {
                PrepareShadowDepthRenderingStep.ApplyRenderTimeStatistics();
            };

            // Inserted right after initialization so the blurred shadow map exists before any
            // scene objects are drawn.
            dxScene.RenderingSteps.AddAfter(dxScene.DefaultInitializeRenderingStep, ShadowRenderingStepsGroup);


            //Create default scene-related shadow rendering steps

            if (RenderNonShadowObjectsRenderingStep is not null)
            {
                // Removed from whatever list holds it before disposal, so no disposed step stays
                // in the pipeline.
                RenderNonShadowObjectsRenderingStep.ParentStepsList?.Remove(RenderNonShadowObjectsRenderingStep);
                RenderNonShadowObjectsRenderingStep.Dispose();
            }

            // If the default render-objects step was taken out of the list, the last
            // RenderObjectsRenderingStep found is used instead; with none at all, the throw below
            // stops initialization.
            var renderObjectsRenderingStep = dxScene.DefaultRenderObjectsRenderingStep;

            if (!dxScene.RenderingSteps.Contains(renderObjectsRenderingStep))
            {
                renderObjectsRenderingStep = dxScene.RenderingSteps.FindLast<RenderObjectsRenderingStep>(false);
            }

            if (renderObjectsRenderingStep == null)
            {
                throw new Exception("Cannot find RenderObjectsRenderingStep");
            }

            RenderNonShadowObjectsRenderingStep = new RenderObjectsRenderingStep(RenderNonShadowObjectsRenderingStepName, "Render non-shadow objects");
            RenderNonShadowObjectsRenderingStep.FilterObjectsFunction = NonShadowFilterFunction;
            // The loop runs on every execution of this step and covers every effect registered
            // with the device's EffectsManager.
            RenderNonShadowObjectsRenderingStep.BeforeRunningStep += (_, _) =>
            {
                //Prevent effect disposal
                var effects = dxScene.DXDevice.EffectsManager.Effects;

                for (int i = 0,count = effects.Count; i < count; i++)
                {
                    effects[i].ResetLastUsedFrameNumber();
                }
            };
            dxScene.RenderingSteps.AddBefore(renderObjectsRenderingStep, RenderNonShadowObjectsRenderingStep);

            // Shadow overrides are attached only if a suitable light exists now; a light added
            // later is not picked up until this method runs again.
            if (FindShadowCastingLight(dxScene) is not null)
            {
                PrepareShadowDepthRenderingStep.AttachShadowOverrides(dxScene);
            }
        }


        /// <summary>
        /// A child scene searches its master scene's lights. The result is the first light that
        /// casts shadows, is directional or spot, and is enabled; if the scene has only point
        /// lights, for example, the result is null.
        /// </summary>
        internal static ILight? FindShadowCastingLight(DXScene dxScene)
        {
            if (dxScene.MasterDXScene is not null)
            {
                dxScene = dxScene.MasterDXScene;
            }

            return dxScene.Lights.FirstOrDefault(static t => t is IShadowCastingLight { IsCastingShadow: true } and (IDirectionalLight or ISpotLight) && t.IsEnabled);
        }

        /// <summary>
        /// Selects only objects with IsReceivingShadow false, so they are drawn in a separate step
        /// before the main one.
        /// </summary>
        private static bool NonShadowFilterFunction(RenderablePrimitiveBase renderablePrimitive)
        {
            return renderablePrimitive.IsReceivingShadow == false;
        }

        /// <summary>
        /// The two filters are independent, so an object that casts but does not receive shadows
        /// passes both and is drawn in the depth pass and in the non-shadow step.
        /// </summary>
        private static bool RenderObjectFilterFunction(RenderablePrimitiveBase renderablePrimitive)
        {
            return renderablePrimitive.IsCastingShadow;
        }



        /// <summary>
        /// The finally block makes sure base.Dispose runs even when disposing is false or a step's
        /// Dispose throws. The group is removed from its parent and its children are cleared before
        /// it is disposed, and the steps themselves are disposed directly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing)
                {
                    return;
                }
                
                if (PrepareShadowDepthRenderingStep is not null)
                {
                    PrepareShadowDepthRenderingStep.Dispose();
                    PrepareShadowDepthRenderingStep = null!;
                }

                if (RenderShadowDepthRenderingStep is not null)
                {
                    RenderShadowDepthRenderingStep.Dispose();
                    RenderShadowDepthRenderingStep = null!;
                }

                if (DepthBlurPostProcessingRenderingStep is not null)
                {
                    DepthBlurPostProcessingRenderingStep.Dispose();
                    DepthBlurPostProcessingRenderingStep = null!;
                }

                if (ChangeBackBufferRenderingStep is not null)
                {
                    ChangeBackBufferRenderingStep.Dispose();
                    ChangeBackBufferRenderingStep = null!;
                }

                if (ShadowRenderingStepsGroup is not null)
                {
                    if(ShadowRenderingStepsGroup.ParentStepsList is not null)
                        ShadowRenderingStepsGroup.ParentStepsList.Remove(ShadowRenderingStepsGroup);

                    ShadowRenderingStepsGroup.Children.Clear();
                    ShadowRenderingStepsGroup.Dispose();
                    ShadowRenderingStepsGroup = null!;
                }

                if (RenderNonShadowObjectsRenderingStep is not null)
                {
                    if(RenderNonShadowObjectsRenderingStep.ParentStepsList is not null)
                        RenderNonShadowObjectsRenderingStep.ParentStepsList.Remove(RenderNonShadowObjectsRenderingStep);

                    RenderNonShadowObjectsRenderingStep.Dispose();
                    RenderNonShadowObjectsRenderingStep = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
