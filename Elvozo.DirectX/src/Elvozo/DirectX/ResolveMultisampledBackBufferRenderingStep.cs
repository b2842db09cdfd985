/*
 * Resolves a multisampled back buffer into a single-sample texture, which is DestinationBuffer or,
 * when that is null, the context's FinalBackBuffer. When the target is FinalBackBuffer and the
 * context belongs to the scene itself, the resolved buffer becomes the current back buffer, so
 * later steps draw on the resolved image. When the back buffer has only one sample, nothing runs.
 */
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    public class ResolveMultisampledBackBufferRenderingStep : RenderingStepBase
    {
        private Texture2D _destinationBuffer;

        public Texture2D DestinationBuffer
        {
            get
            {
                return _destinationBuffer;
            }
            set
            {
                _destinationBuffer = value;
            }
        }

        public ResolveMultisampledBackBufferRenderingStep(string name, string description = null)
            : base(name, description)
        {
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            // Run only when we use multisampling
            if (renderingContext.CurrentBackBufferDescription.SampleDescription.Count > 1)
            {
                Texture2D destinationBuffer = DestinationBuffer; // DestinationBuffer could be null then FinalBackBuffer is used
                if (destinationBuffer == null)
                    destinationBuffer = renderingContext.FinalBackBuffer;

                Resource destinationResource = destinationBuffer;

                // Copies subresource 0 of the multisampled back buffer into subresource 0 of the
                // target, using the back buffer's format; Direct3D 11 requires the target to be
                // single-sampled and compatible with that format.
                renderingContext.DeviceContext.ResolveSubresource(renderingContext.CurrentBackBuffer, 0,
                                                                  destinationResource, 0,
                                                                  renderingContext.CurrentBackBufferDescription.Format);

                // This is a reference comparison, so a DestinationBuffer set to the same object as
                // FinalBackBuffer also takes this branch.
                if (destinationResource == renderingContext.FinalBackBuffer)
                {
                    // Only the scene's own rendering context switches its current back buffer; any
                    // other context keeps its multisampled buffer as current.
                    if (renderingContext.DXScene.RenderingContext == renderingContext)
                    {
                        // After we comppleted the rendering of the FinalBackBuffer, set it as new currentBackBuffer
                        renderingContext.SetBackBuffer(renderingContext.FinalBackBuffer,
                                                       renderingContext.FinalBackBufferDescription,
                                                       renderingContext.FinalRenderTargetView,
                                                       null,
                                                       renderingContext.CurrentSupersamplingCount,
                                                       false);
                    }
                }
            }
        }

        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            // The step's time is added to the overall render time total.
            renderingStatistics.CompleteRenderTimeMs += stepExecutionTimeInMilliseconds;
        }
    }
}
