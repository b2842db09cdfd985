using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// InitializeRenderingStep is the first rendering step. It sets up the RenderingContext with the current render targets
    /// of the DXScene (multi-sampled, super-sampled or the final back buffer), the viewport and the camera.
    /// <para>
    /// When a CustomRenderingContext is rendered (RenderToBitmap), its back buffers are already set and IsInitializingFromDXScene is set to false.
    /// </para>
    /// </summary>
    public class InitializeRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// Gets or sets if the RenderingContext is initialized from the back buffers of the DXScene. Default value is true.
        /// </summary>
        public bool IsInitializingFromDXScene { get; set; }

        /// <summary>
        /// Gets or sets if this step waits until the rendering of the previous frame is completed before the new frame is started
        /// (used only when waiting in background until rendered is set up with DXScene.SetupWaitingInBackgroundUntilRendered).
        /// </summary>
        public bool IsWaitingUntilRenderingComplete { get; set; }

        public InitializeRenderingStep(string name, string description = null)
            : base(name, description)
        {
            IsInitializingFromDXScene = true;
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            var dxScene = renderingContext.DXScene;

            var waitUntilRendered = dxScene.waitUntilRendered;
            if (IsWaitingUntilRenderingComplete && waitUntilRendered != null && waitUntilRendered.IsWaitingEnabled)
                waitUntilRendered.WaitForPreviousRendering();

            if (!IsInitializingFromDXScene || !dxScene.BuffersInitialized)
                return;

            // The scene is rendered into the first intermediate target that exists: MSAA, then SSAA, then the final back buffer.
            // The ResolveBackBufferRenderingStep later resolves or down-samples it into the final back buffer.
            if (dxScene.MSAABackBuffer != null)
                renderingContext.SetBackBuffer(dxScene.MSAABackBuffer, dxScene.MSAABackBufferDescription, dxScene.MSAABackBufferRenderTargetView, dxScene.DepthStencilView, dxScene.SupersamplingCount, false);
            else if (dxScene.SSAABackBuffer != null)
                renderingContext.SetBackBuffer(dxScene.SSAABackBuffer, dxScene.SSAABackBufferDescription, dxScene.SSAABackBufferRenderTargetView, dxScene.DepthStencilView, dxScene.SupersamplingCount, false);
            else
                renderingContext.SetBackBuffer(dxScene.BackBuffer, dxScene.BackBufferDescription, dxScene.BackBufferRenderTargetView, dxScene.DepthStencilView, 1, false);

            renderingContext.CurrentViewport = dxScene.Viewport;
            renderingContext.UsedCamera = dxScene.Camera;
        }

        /// <summary>
        /// Prepares the DXScene's DefaultResolveBackBufferRenderingStep for rendering with the specified super-sampling count
        /// (called before a bitmap with a different super-sampling count than the main view is rendered).
        /// </summary>
        public void UpdatedResolveBackBufferRenderingStep(DXScene dxScene, int supersamplingCount)
        {
            var resolveBackBufferRenderingStep = dxScene.DefaultResolveBackBufferRenderingStep;
            if (resolveBackBufferRenderingStep == null)
                return;

            if (supersamplingCount > 1)
                resolveBackBufferRenderingStep.ResolveSuperSampledBackBuffer = true;
        }

        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.PrepareRenderTimeMs += stepExecutionTimeInMilliseconds;
        }
    }
}
