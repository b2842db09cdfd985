namespace Elvozo.DirectX
{
    /// <summary>
    /// BeginVirtualRealityRenderingStep starts the rendering of one eye: it calls UpdateRenderingContext on the VirtualRealityProvider
    /// of the RenderingContext (the first call in a frame is for a new frame - the left eye; the call after the RenderingStepsLoop jumps back is for the right eye).
    /// </summary>
    public class BeginVirtualRealityRenderingStep : RenderingStepBase
    {
        private int _lastFrameNumber = -1;
        private RenderingContext _lastRenderingContext;

        public BeginVirtualRealityRenderingStep(string name, string description = null)
            : base(name, description)
        {
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            var virtualRealityContext = renderingContext.VirtualRealityContext;
            if (virtualRealityContext == null)
                return;

            var virtualRealityProvider = virtualRealityContext.VirtualRealityProvider;
            if (virtualRealityProvider == null || !virtualRealityProvider.IsEnabled)
                return;

            bool isNewFrame = renderingContext.FrameNumber != _lastFrameNumber || !ReferenceEquals(renderingContext, _lastRenderingContext);

            _lastFrameNumber = renderingContext.FrameNumber;
            _lastRenderingContext = renderingContext;

            virtualRealityProvider.UpdateRenderingContext(renderingContext, isNewFrame);

            // Each eye is rendered with its own camera in the same frame, so the effects apply their per frame settings (camera) again.
            var effects = renderingContext.DXDevice.EffectsManager.Effects;
            for (int i = 0; i < effects.Count; i++)
                effects[i].ResetLastUsedFrameNumber();
        }

        protected override void Dispose(bool disposing)
        {
            _lastRenderingContext = null;

            base.Dispose(disposing);
        }
    }
}
