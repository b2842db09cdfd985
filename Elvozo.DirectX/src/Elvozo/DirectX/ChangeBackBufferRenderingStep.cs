using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ChangeBackBufferRenderingStep sets the back buffer (and/or the viewport) that was given by SetNewBackBuffer (and NewViewport) as the current back buffer of the RenderingContext.
    /// It is used to return rendering to the main back buffer after rendering into a shadow map, SSAO texture or a split-screen viewport.
    /// </summary>
    public class ChangeBackBufferRenderingStep : RenderingStepBase
    {
        private Texture2D _newBackBuffer;
        private Texture2DDescription _newBackBufferDescription;
        private RenderTargetView _newRenderTargetView;
        private DepthStencilView _newDepthStencilView;
        private int _newSupersamplingCount;

        /// <summary>
        /// Gets or sets the viewport that is set when this step runs (null keeps the current viewport).
        /// </summary>
        public ViewportF? NewViewport { get; set; }

        public ChangeBackBufferRenderingStep(string name, string description = null)
            : base(name, description)
        {
        }

        /// <summary>
        /// Sets the back buffer that becomes the current back buffer when this step runs. Pass null as backBuffer to keep the current back buffer.
        /// </summary>
        public void SetNewBackBuffer(Texture2D backBuffer, Texture2DDescription backBufferDescription, RenderTargetView renderTargetView, DepthStencilView depthStencilView, int supersamplingCount)
        {
            _newBackBuffer = backBuffer;
            _newBackBufferDescription = backBufferDescription;
            _newRenderTargetView = renderTargetView;
            _newDepthStencilView = depthStencilView;
            _newSupersamplingCount = supersamplingCount;
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            if (_newBackBuffer != null)
                renderingContext.SetBackBuffer(_newBackBuffer, _newBackBufferDescription, _newRenderTargetView, _newDepthStencilView, _newSupersamplingCount, true);

            if (NewViewport.HasValue)
            {
                var viewport = NewViewport.Value;

                renderingContext.CurrentViewport = viewport;
                renderingContext.DeviceContext.Rasterizer.SetViewport(viewport);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The back buffer belongs to the caller of SetNewBackBuffer; only the references are released.
            _newBackBuffer = null;
            _newRenderTargetView = null;
            _newDepthStencilView = null;

            base.Dispose(disposing);
        }
    }
}
