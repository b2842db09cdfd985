using System;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Effects;

using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// <para>
    /// The ScreenSpaceAmbientOcclusionRenderingProvider is used to add ambient occlusion map that is rendered with Screen Space Ambient Occlusion technique (SSAO).
    /// </para>
    /// <para>
    /// A new ScreenSpaceAmbientOcclusionRenderingProvider instance is created and is added to the <see cref="DXScene.ShadowRenderingProviders"/> list.
    /// Then when the scene is rendered the DXScene will call the InitializeRenderingSteps method. In this method the steps that render the Ambient occlusion map are added
    /// to the rendering pipeline (to the <see cref="DXScene.RenderingSteps" />).
    /// </para>
    /// </summary>
    public class ScreenSpaceAmbientOcclusionRenderingProvider : ShadowRenderingProviderBase
    {
        /// <summary>
        /// Name for the RenderingStepsGroup that contains steps that render SSAO AmbientOcclusion map.
        /// </summary>
        public const string SsaoRenderingStepsGroupName = "SSAORenderingStepsGroup";

        /// <summary>
        /// Name for the RenderingStep that prepares render targets for rendering the ambient occlusion map.
        /// </summary>
        public const string PrepareSsaoRenderingStepName = "PrepareSSAORenderingStep";

        /// <summary>
        /// Name for the RenderingStep that renders world-space normals and depth to a texture,
        /// </summary>
        public const string SsaoNormalDepthRenderingStepName = "SSAONormalDepthRenderingStep";

        /// <summary>
        /// Name for the RenderingStep that renders SSAO ambient occlusion and blueres the texture.
        /// </summary>
        public const string RenderSsaoPostProcessingRenderingStepName = "RenderSSAOPostProcessingRenderingStep";
      
        /// <summary>
        /// Name for the RenderingStep that changes render targets from ambient occlusion map rendering steps.
        /// </summary>
        public const string ChangeRenderTargetFromSsaoRenderingStepName = "ChangeRenderTargetFromSSAORenderingStep";

        private NormalDepthEffect _normalDepthEffect;
        private ShaderResourceView _normalDepthShaderResourceView;
        private ShaderResourceView _ssaoShaderResourceView;
        private Size2 _currentShadowTextureSize;
        private RenderablePrimitiveRenderingQueue _lineGeometryRenderingQueue;

        /// <summary>
        /// Gets a RenderingStepsGroup that contains steps that render ambient occlusion map.
        /// </summary>
        public RenderingStepsGroup SsaoRenderingStepsGroup { get; private set; }

        /// <summary>
        /// Gets the PrepareSsaoRenderingStep instance.
        /// </summary>
        public PrepareSsaoRenderingStep PrepareSsaoRenderingStep { get; private set; }

        /// <summary>
        /// Gets the RenderObjectsRenderingStep instance that renders world-space normals and depth to a texture.
        /// </summary>
        public RenderObjectsRenderingStep SsaoNormalDepthRenderingStep { get; private set; }

        /// <summary>
        /// Gets the RenderPostProcessingRenderingStep instance that is used to render and blur final ambient occlusion texture.
        /// </summary>
        public RenderPostProcessingRenderingStep RenderSsaoPostProcessingRenderingStep { get; private set; }

        /// <summary>
        /// Gets the ChangeBackBufferRenderingStep instance that restores the BackBuffer after 3D scene will be rendered.
        /// </summary>
        public ChangeBackBufferRenderingStep ChangeRenderTargetFromSsaoRenderingStep { get; private set; }

        /// <summary>
        /// Gets the RenderObjectsRenderingStep instance that renders objects that do not cast ambient occlusion.
        /// </summary>
        public RenderObjectsRenderingStep RenderNonShadowObjectsRenderingStep { get; private set; }




        /// <summary>
        /// Gets or sets the width in 3D units for the shadow texture.
        /// The <see cref="IsShadowTextureSizePercent"/> property defines in what units the shadow texture size is defined. By default the IsShadowTextureSizePercent is true
        /// and the ShadowTextureWidth value represents a percent of the render target width. With value 0.5 the shadow will be rendered to texture that is 50% of back buffer width.
        /// </summary>
        public float ShadowTextureWidth { get; set; }

        /// <summary>
        /// Gets or sets the height in 3D units for the shadow texture.
        /// The <see cref="IsShadowTextureSizePercent"/> property defines in what units the shadow texture size is defined. By default the IsShadowTextureSizePercent is true
        /// and the ShadowTextureHeight value represents a percent of the render target height. With value 0.5 the shadow will be rendered to texture that is 50% of back buffer height.
        /// </summary>
        public float ShadowTextureHeight { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether the shadow texture size is expressed in percents or absolute 3D units.
        /// </summary>
        public bool IsShadowTextureSizePercent { get; set; }

        /// <summary>
        /// Gets or sets the number of blur passes that are applied to blur the ambient occlusion texture.
        /// </summary>
        public int SsaoTextureBlurCount { get; set; }

        /// <summary>
        /// Gets or sets the OcclusionRadius value.
        /// It specifies world space radius used for obstacle tests while marching the hemisphere.
        /// Value should mostly be adjusted according to the scene scale.
        /// Larger values improve dark areas, but can cause incorrect shadowing at silhouettes.
        /// </summary>
        public float OcclusionRadius { get; set; }

        /// <summary>
        /// Gets or sets the OcclusionFadeStart value.
        /// It specifies distance at which the AO start fading.
        /// This value is related to the scene scale.
        /// </summary>
        public float OcclusionFadeStart { get; set; }

        /// <summary>
        /// Gets or sets the OcclusionFadeEnd value.
        /// It specifies distance at which the AO is fully faded and has no effect anymore.
        /// This value is related to the scene scale.
        /// </summary>
        public float OcclusionFadeEnd { get; set; }

        /// <summary>
        /// Gets or sets the SurfaceEpsilon value.
        /// SurfaceEpsilon specifies avoid self-shadowing by small rotations of the normals towards the tangent plane of the surface.
        /// Value should mostly be adjusted according to the depth provided in NormalDepthMap.
        /// Larger values reduce AO, smaller values create artefacts.
        /// </summary>
        public float SurfaceEpsilon { get; set; }

        /// <summary>
        /// Gets or sets the SharpenPower value.
        /// SharpenPower specifies how strong the blurring will be.
        /// Value can be adjusted according to the quality needed.
        /// Larger values preserve more details, but can create lines.
        /// Smaller values smooth AO more, but can blur too much and lose details.
        /// </summary>
        public float SharpenPower { get; set; }



        /// <summary>
        /// Gets or sets the <see cref="NormalDepthEffect"/> that is used to render normals and depth to a texture.
        /// When null, the NormalDepthEffect from the EffectsManager is used or a new NormalDepthEffect is created.
        /// </summary>
        public NormalDepthEffect NormalDepthEffect
        {
            get { return _normalDepthEffect; }
            set { _normalDepthEffect = value; }
        }


        /// <summary>
        /// Gets or sets the ShaderResourceView that contains rendered Screen Space normal-mapped depth.
        /// </summary>
        public ShaderResourceView NormalDepthShaderResourceView
        {
            get { return _normalDepthShaderResourceView; }
            internal set { _normalDepthShaderResourceView = value; }
        }

        /// <summary>
        /// Gets or sets the ShaderResourceView that contains rendered ambient occlusion map.
        /// </summary>
        public ShaderResourceView SsaoShaderResourceView
        {
            get { return _ssaoShaderResourceView; }
            internal set { _ssaoShaderResourceView = value; }
        }

        /// <summary>
        /// Gets current shadow texture size
        /// </summary>
        public Size2 CurrentShadowTextureSize
        {
            get { return _currentShadowTextureSize; }
            internal set { _currentShadowTextureSize = value; }
        }


        /// <summary>
        /// Defaults render the occlusion at half the back buffer size in each direction (0.5 with
        /// IsShadowTextureSizePercent true), so 1920x1080 gives a 960x540 map. The ambient
        /// occlusion texture is blurred in 4 passes.
        /// </summary>
        public ScreenSpaceAmbientOcclusionRenderingProvider()
        {
            ShadowTextureWidth = 0.5f;
            ShadowTextureHeight = 0.5f;
            IsShadowTextureSizePercent = true;
            SsaoTextureBlurCount = 4;
            OcclusionRadius = 20f;
            OcclusionFadeStart = 0.3f;
            OcclusionFadeEnd = 1f;
            SurfaceEpsilon = 0.05f;
            SharpenPower = 4.0f;
        }

        /// <summary>
        /// Runs before InitializeRenderingSteps. It resolves the NormalDepthEffect so the
        /// normal-depth step can use it as its override effect.
        /// </summary>
        protected override void CreateResources(DXScene dxScene)
        {
            var dxDevice = dxScene.DXDevice;

            // The NormalDepthEffect shader needs feature level 10.0 or higher, so lower levels
            // fail here with an exception and SSAO is not set up.
            if (dxDevice.DeviceCapabilities.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_10_0) // for Level_9_X we would need change NormalDepthEffect shader
            {
                throw new DXEngineException("Shadow mapping is not supported on feature level lower 10.");
            }

            // A user-assigned effect is kept as it is and its NormalizeValues and
            // TransformNormalsToViewSpace settings are not changed. Only an effect taken from the
            // EffectsManager or newly created here gets them.
            if (NormalDepthEffect == null)
            {
                NormalDepthEffect = dxDevice.EffectsManager.GetEffect("NormalDepthEffect") as NormalDepthEffect;
                if (NormalDepthEffect == null)
                {
                    // A newly created effect is registered so later providers on the same device
                    // reuse it through GetEffect rather than creating a second one.
                    NormalDepthEffect = new NormalDepthEffect();
                    NormalDepthEffect.InitializeResources(dxDevice);
                    dxDevice.EffectsManager.RegisterEffect(NormalDepthEffect);
                }
                // These settings are applied to a shared effect taken from the EffectsManager, so
                // every other user of that effect also sees normals in view space and values that
                // are not normalized.
                NormalDepthEffect.NormalizeValues = false;
                NormalDepthEffect.TransformNormalsToViewSpace = true;
            }
        }


        /// <summary>
        /// Builds the SSAO step group and inserts it right after the default initialize step.
        /// Calling it again replaces the group built by the previous call.
        /// </summary>
        protected override void InitializeRenderingSteps(DXScene dxScene)
        {
            // With low shader quality no SSAO steps are created, and the step properties keep
            // whatever they held before.
            if (dxScene.ShaderQuality == ShaderQuality.Low)
                return;


            // First remove previously set rendering steps
            if (this.SsaoRenderingStepsGroup != null)
            {
                // Children are cleared before Dispose, so disposing the old group does not also
                // dispose the child steps. New child step instances are created below anyway.
                this.SsaoRenderingStepsGroup.Children.Clear();
                dxScene.RenderingSteps.Remove(this.SsaoRenderingStepsGroup);

                this.SsaoRenderingStepsGroup.Dispose();
            }



            // Create rendering steps

            this.PrepareSsaoRenderingStep = new PrepareSsaoRenderingStep(PrepareSsaoRenderingStepName, this, "Prepares render targets for SSAO rendering");

            this.SsaoNormalDepthRenderingStep = new RenderObjectsRenderingStep(SsaoNormalDepthRenderingStepName, "Render renders scene to normal-depth texture");
            // Every object in this step is drawn with the normal-depth effect in place of its own
            // material effect.
            this.SsaoNormalDepthRenderingStep.OverrideEffect = this.NormalDepthEffect;

            // Skip lines (and other primitives that use PerVertexLineEffect when rendering shadow map)
            this.SsaoNormalDepthRenderingStep.FilterRenderingQueuesFunction = IsRenderingQueueIncluded;
            // The line queue is stored once here. IsRenderingQueueIncluded compares by reference,
            // so if the scene replaces its LineGeometryRenderingQueue after this point, lines are
            // no longer filtered out.
            _lineGeometryRenderingQueue = dxScene.LineGeometryRenderingQueue;


            this.RenderSsaoPostProcessingRenderingStep = new RenderPostProcessingRenderingStep(RenderSsaoPostProcessingRenderingStepName, "RenderingStep that renders and blurs the SSAO texture");
            this.RenderSsaoPostProcessingRenderingStep.AfterRunningStep += delegate(object sender, RenderingEventArgs args)
            {
                // Slot 1 holds the normal-depth texture and clamp sampler bound by
                // SsaoBlurPostProcess. They are unbound after the step so later passes do not keep
                // reading them, or hold them bound while the texture is used as a render target.
                args.RenderingContext.ContextStatesManager.SetPixelShaderResource(null, 1);
                args.RenderingContext.ContextStatesManager.SetSamplerState(null, 1);
            };


            this.ChangeRenderTargetFromSsaoRenderingStep = new ChangeBackBufferRenderingStep(ChangeRenderTargetFromSsaoRenderingStepName, "Change render targets from shadow depth rendering to rendering 3D scene.");

            // The group is created with its parent steps list, and Dispose later uses
            // ParentStepsList to remove the group from that list.
            this.SsaoRenderingStepsGroup = new RenderingStepsGroup(SsaoRenderingStepsGroupName, dxScene.RenderingSteps, "RenderingStepsGroup that contains rendering steps that render Screen Space Ambient Occlusion (SSAO) shadow map.");
            // The group starts out matching the provider's current enabled state. Later changes
            // are passed on by OnIsEnabledChanged.
            this.SsaoRenderingStepsGroup.IsEnabled = this.IsEnabled;

            // The order is required: prepare targets, render normal-depth, compute and blur
            // occlusion, then restore the back buffer for the main scene.
            this.SsaoRenderingStepsGroup.Children.Add(this.PrepareSsaoRenderingStep);
            this.SsaoRenderingStepsGroup.Children.Add(this.SsaoNormalDepthRenderingStep);
            this.SsaoRenderingStepsGroup.Children.Add(this.RenderSsaoPostProcessingRenderingStep);
            this.SsaoRenderingStepsGroup.Children.Add(this.ChangeRenderTargetFromSsaoRenderingStep);
            this.SsaoRenderingStepsGroup.AfterRunningStep += (SsaoRenderingStepsGroupAfterRun);



            // Add rendering steps to scene
            dxScene.RenderingSteps.AddAfter(dxScene.DefaultInitializeRenderingStep, this.SsaoRenderingStepsGroup);



            // Search for the RenderObjectsRenderingStep that renders the 3D scene.
            RenderObjectsRenderingStep nextRenderObjectsRenderingStep = dxScene.DefaultRenderObjectsRenderingStep;
            // If the default render step was removed or replaced, the last
            // RenderObjectsRenderingStep is used, including disabled ones. If none exists at all,
            // an exception is thrown.
            if (!dxScene.RenderingSteps.Contains(nextRenderObjectsRenderingStep))
            {
                nextRenderObjectsRenderingStep = dxScene.RenderingSteps.FindLast<RenderObjectsRenderingStep>(searchInChildRenderingSteps: false);
            }

            if (nextRenderObjectsRenderingStep == null)
            {
                throw new Exception("Cannot find RenderObjectsRenderingStep");
            }
        }

        /// <summary>
        /// Used as the filter of the normal-depth step. It returns false only for the line geometry
        /// queue, so lines add nothing to the normal-depth texture.
        /// </summary>
        bool IsRenderingQueueIncluded(RenderingQueue renderingQueue)
        {
            return renderingQueue != _lineGeometryRenderingQueue;
        }



        /// <summary>
        /// Does nothing until InitializeRenderingSteps has created the group and the provider is
        /// attached to a scene.
        /// </summary>
        protected override void OnIsEnabledChanged(bool newIsEnabledValue)
        {
            if (this.parentDXScene == null || this.SsaoRenderingStepsGroup == null)
                return;

            this.SsaoRenderingStepsGroup.IsEnabled = newIsEnabledValue;

            // When disabled, the scene's normal-depth and ambient occlusion views are cleared so later passes do not
            // sample a texture that is no longer being updated.
            if(!newIsEnabledValue)
            {
                parentDXScene.SSAONormalDepthShaderResourceView = null;
                parentDXScene.SSAOShadowMapShaderResourceView = null;
            }

            base.OnIsEnabledChanged(newIsEnabledValue);
        }

        /// <summary>
        /// The provider is detached from the scene first, then the effect, the steps and the group
        /// are disposed. base.Dispose always runs in the finally block, even if disposing is false
        /// or a step throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing)
                    return;

                if (this.parentDXScene != null)
                    this.parentDXScene.RemoveShadowRenderingProvider(this);


                // This disposes the effect even when it came from the shared EffectsManager or was
                // assigned by the user.
                if (this.NormalDepthEffect != null)
                {
                    this.NormalDepthEffect.Dispose();
                    this.NormalDepthEffect = null;
                }


                if (this.PrepareSsaoRenderingStep != null)
                {
                    this.PrepareSsaoRenderingStep.Dispose();
                    this.PrepareSsaoRenderingStep = null;
                }

                if (this.SsaoNormalDepthRenderingStep != null)
                {
                    this.SsaoNormalDepthRenderingStep.Dispose();
                    this.SsaoNormalDepthRenderingStep = null;
                }

                if (this.RenderSsaoPostProcessingRenderingStep != null)
                {
                    this.RenderSsaoPostProcessingRenderingStep.Dispose();
                    this.RenderSsaoPostProcessingRenderingStep = null;
                }

                if (this.ChangeRenderTargetFromSsaoRenderingStep != null)
                {
                    this.ChangeRenderTargetFromSsaoRenderingStep.Dispose();
                    this.ChangeRenderTargetFromSsaoRenderingStep = null;
                }


                if (this.SsaoRenderingStepsGroup != null)
                {
                    // Remove rendering steps group from scene
                    if (this.SsaoRenderingStepsGroup.ParentStepsList != null)
                        this.SsaoRenderingStepsGroup.ParentStepsList.Remove(this.SsaoRenderingStepsGroup);

                    // The children were already disposed above, so they are cleared here so the
                    // group's Dispose does not handle them a second time.
                    this.SsaoRenderingStepsGroup.Children.Clear();

                    this.SsaoRenderingStepsGroup.Dispose();
                    this.SsaoRenderingStepsGroup = null;
                }

                if (this.RenderNonShadowObjectsRenderingStep != null)
                {
                    if (this.RenderNonShadowObjectsRenderingStep.ParentStepsList != null)
                        this.RenderNonShadowObjectsRenderingStep.ParentStepsList.Remove(this.RenderNonShadowObjectsRenderingStep);

                    this.RenderNonShadowObjectsRenderingStep.Dispose();
                    this.RenderNonShadowObjectsRenderingStep = null;
                }

            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// After each run of the whole group, the prepare step is marked as not cleared so the next
        /// frame clears its targets again.
        /// </summary>
        void SsaoRenderingStepsGroupAfterRun(object sender, RenderingEventArgs renderingEventArgs)
        {
            PrepareSsaoRenderingStep.MarkShadowEffectAsNotCleared();
        }
    }
}
