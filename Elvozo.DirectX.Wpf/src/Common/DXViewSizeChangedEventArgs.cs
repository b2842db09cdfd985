using System.Windows;
using SharpDX;
using Size = System.Windows.Size;

namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// DXView raises the SizeChanged event after its size was changed in WPF and after the DXScene was resized. 
    /// </summary>
    public class DXViewSizeChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// RenderSize returns the current actual (layout) size of the DXView element in device-independent units (1/96 inch per unit).
        /// </summary>
        public Size RenderSize { get; private set; }

        /// <summary>
        /// RenderPixelSize represents the render area of the DXScene for rendering in pixels.
        /// This value is used for rendering the projection and viewport matrices and it is not limited by the DXRenderResolution.RenderTargetWidth and DXRenderResolution.RenderTargetHeight.
        /// </summary>
        public SharpDX.Size2 RenderPixelSize { get; private set; }

    
        /// <summary>
        /// The FinalPixelSize represents the SurfaceSize of the DXScene where the DXScene content will be rendered to.
        /// <para>
        /// This is equal to RenderTargetWidth and RenderTargetHeight for FixedPixelSize rendering mode.
        /// </para>
        /// </summary>
        public SharpDX.Size2 FinalPixelSize { get; private set; }

        /// <summary>
        /// Constructor that sets the RenderSize, RenderPixelSize and FinalPixelSize.
        /// </summary>
        /// <param name="renderSize">dxView RenderSize</param>
        /// <param name="renderPixelSize">render size in pixels obtained from DXView.RenderResolution.DetermineRenderSize method</param>
        /// <param name="finalPixelSize">final size of the rendered output in pixels</param>
        public DXViewSizeChangedEventArgs(Size renderSize, Size2 renderPixelSize, Size2 finalPixelSize)
        {
            // Properties are set only here, so the event arguments cannot change after
            // construction.
            RenderSize = renderSize;
            RenderPixelSize = renderPixelSize;
            FinalPixelSize = finalPixelSize; 
        }
    }
}

namespace Elvozo.DirectX.Common
{
    public delegate void DXViewSizeChangedEventHandler(object sender, DXViewSizeChangedEventArgs e);
}
