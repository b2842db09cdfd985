/*
 * Tests how DXScene's virtual reality setup links its rendering steps. The first test drives the
 * stereoscopic provider's begin step and loop by hand for two frames. It records the eye reported
 * by the context, by the used camera and by an effect's per frame settings, and checks that all
 * three agree. The second test checks the step order of a side by side split screen provider.
 */
using System.Collections.Generic;
using Elvozo.DirectX.Cameras;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Stereoscopic rendering: the provider's steps render each frame twice, first for the left eye and then for the right eye.
    public class VirtualRealityTests
    {
        private class TestStereoscopicVirtualRealityProvider : StereoscopicVirtualRealityProvider
        {
            /// <summary>
            /// prepareRenderTargetsForEachEye set to true is what makes the begin step lead into
            /// the default prepare render targets step, as the first test asserts.
            /// </summary>
            public TestStereoscopicVirtualRealityProvider() : base(0.1f, 10f, prepareRenderTargetsForEachEye: true)
            {
            }

            /// <summary>
            /// Does nothing, so initializing this provider creates no resources of its own; the
            /// test uses only its rendering steps and its virtual reality context.
            /// </summary>
            protected override void CreateResources(DXScene dxScene)
            {
            }
        }

        // Records the eye of the camera each time the per frame settings are applied.
        private class EyeRecordingEffect : Effect
        {
            /// <summary>
            /// Filled in call order by OnApplyPerFrameSettings and compared at the end of the first
            /// test with the eyes read from the rendering context.
            /// </summary>
            public readonly List<Eye> AppliedEyes = new List<Eye>();

            public EyeRecordingEffect() : base("EyeRecordingEffect")
            {
            }

            public override InputLayoutType RequiredInputLayoutType { get { return InputLayoutType.Position; } }

            protected override void OnApplyPerFrameSettings(ICamera camera, IList<Lights.ILight> lights, RenderingContext renderingContext)
            {
                // The cast throws for any camera that is not a StereoscopicCamera; the test
                // asserts the type of UsedCamera before each call.
                AppliedEyes.Add(((StereoscopicCamera)camera).CurrentEye);
            }

            public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
            {
            }

            public override void PreloadShaders()
            {
            }
        }

        /// <summary>
        /// Only the base view: the eye at (0, 0, 10) looks at the origin with Y up, through a 45
        /// degree field of view with aspect 1.
        /// </summary>
        private static MatrixCamera CreateCamera()
        {
            return new MatrixCamera(Matrix.LookAtRH(new Vector3(0, 0, 10), Vector3.Zero, Vector3.UnitY),
                                    Matrix.PerspectiveFovRH(MathUtil.PiOverFour, 1.0f, 0.1f, 100f));
        }

        [Fact]
        public void StereoscopicProvider_RendersLeftThenRightEyeInEachFrame()
        {
            var dxScene = new DXScene(new DXDevice(new DXDeviceConfiguration()));
            dxScene.Camera = CreateCamera();

            var effect = new EyeRecordingEffect();
            dxScene.DXDevice.EffectsManager = new EffectsManager();
            dxScene.DXDevice.EffectsManager.RegisterEffect(effect);

            var virtualRealityProvider = new TestStereoscopicVirtualRealityProvider();
            // Adds the provider's steps to RenderingSteps, where the two FindLast calls below look
            // them up.
            dxScene.InitializeVirtualRealityRendering(virtualRealityProvider);

            var beginStep = dxScene.RenderingSteps.FindLast<BeginVirtualRealityRenderingStep>();
            var loop = dxScene.RenderingSteps.FindLast<RenderingStepsLoop>();

            // With render targets prepared for each eye, the loop wraps the whole rendering of the scene.
            Assert.Same(dxScene.DefaultPrepareRenderTargetsRenderingStep, beginStep.NextRenderingStep);
            // The resolve leads straight into the loop, so each eye pass ends with its own resolve
            // before the loop chooses the next step.
            Assert.Same(loop, dxScene.DefaultResolveBackBufferRenderingStep.NextRenderingStep);

            var renderingContext = new RenderingContext(dxScene, null, null);
            renderingContext.VirtualRealityContext = virtualRealityProvider.CreateVirtualRealityContext(renderingContext);

            var renderedEyes = new List<Eye>();

            // Two frames show that the second frame starts again with the left eye instead of
            // going on from the right.
            for (int frameNumber = 1; frameNumber <= 2; frameNumber++)
            {
                renderingContext.SetFrameInfo(frameNumber, DXScene.ChangeNotifications.None);

                do
                {
                    // Sets the eye for this pass: the asserts expect Left on the first pass of a
                    // frame and Right on the second.
                    beginStep.Run(renderingContext);

                    renderedEyes.Add(renderingContext.VirtualRealityContext.CurrentEye);

                    // Assert.IsType returns the camera already cast, so the next line can read its
                    // CurrentEye.
                    var stereoscopicCamera = Assert.IsType<StereoscopicCamera>(renderingContext.UsedCamera);
                    Assert.Equal(renderingContext.VirtualRealityContext.CurrentEye, stereoscopicCamera.CurrentEye);

                    // As RenderObjectsRenderingStep: the per frame settings are applied once in each frame number (here once for each eye).
                    if (effect.LastUsedFrameNumber != renderingContext.FrameNumber)
                        effect.ApplyPerFrameSettings(renderingContext.UsedCamera, dxScene.Lights, renderingContext);

                    // After the left eye the loop's next step is beginStep, so the do-while
                    // repeats; after the right eye it is another step, and the frame ends.
                    loop.Run(renderingContext);
                }
                while (loop.GetNextExecutedRenderingStep() == beginStep);
            }

            // Four entries: two frames with two eyes each.
            Assert.Equal(new[] { Eye.Left, Eye.Right, Eye.Left, Eye.Right }, renderedEyes);
            Assert.Equal(renderedEyes, effect.AppliedEyes);
        }

        [Fact]
        public void SplitScreenProvider_RestoresTheFullViewportBeforeTheResolve()
        {
            var dxScene = new DXScene(new DXDevice(new DXDeviceConfiguration()));
            dxScene.InitializeVirtualRealityRendering(new SplitScreenVirtualRealityProvider(0.1f, 10f, SplitScreenVirtualRealityProvider.SplitScreenType.SideBySide));

            var loop = dxScene.RenderingSteps.FindLast<RenderingStepsLoop>();
            var resetViewportStep = dxScene.RenderingSteps.FindLast<ChangeBackBufferRenderingStep>();

            // Both eye halves are rendered in the loop; the full viewport is set once after it, and the resolve then covers the whole back buffer.
            Assert.Same(resetViewportStep, loop.NextRenderingStep);
            // The chain runs loop, then viewport reset, then resolve.
            Assert.Same(dxScene.DefaultResolveBackBufferRenderingStep, resetViewportStep.NextRenderingStep);
        }
    }
}
