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
            public TestStereoscopicVirtualRealityProvider() : base(0.1f, 10f, prepareRenderTargetsForEachEye: true)
            {
            }

            protected override void CreateResources(DXScene dxScene)
            {
            }
        }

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

            var virtualRealityProvider = new TestStereoscopicVirtualRealityProvider();
            dxScene.InitializeVirtualRealityRendering(virtualRealityProvider);

            var beginStep = dxScene.RenderingSteps.FindLast<BeginVirtualRealityRenderingStep>();
            var loop = dxScene.RenderingSteps.FindLast<RenderingStepsLoop>();

            // With render targets prepared for each eye, the loop wraps the whole rendering of the scene.
            Assert.Same(dxScene.DefaultPrepareRenderTargetsRenderingStep, beginStep.NextRenderingStep);
            Assert.Same(loop, dxScene.DefaultResolveBackBufferRenderingStep.NextRenderingStep);

            var renderingContext = new RenderingContext(dxScene, null, null);
            renderingContext.VirtualRealityContext = virtualRealityProvider.CreateVirtualRealityContext(renderingContext);

            var renderedEyes = new List<Eye>();

            for (int frameNumber = 1; frameNumber <= 2; frameNumber++)
            {
                renderingContext.SetFrameInfo(frameNumber, DXScene.ChangeNotifications.None);

                do
                {
                    beginStep.Run(renderingContext);

                    renderedEyes.Add(renderingContext.VirtualRealityContext.CurrentEye);

                    var stereoscopicCamera = Assert.IsType<StereoscopicCamera>(renderingContext.UsedCamera);
                    Assert.Equal(renderingContext.VirtualRealityContext.CurrentEye, stereoscopicCamera.CurrentEye);

                    loop.Run(renderingContext);
                }
                while (loop.GetNextExecutedRenderingStep() == beginStep);
            }

            Assert.Equal(new[] { Eye.Left, Eye.Right, Eye.Left, Eye.Right }, renderedEyes);
        }
    }
}
