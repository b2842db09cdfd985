using System;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SplitScreenVirtualRealityProvider class is an implementation of the VirtualRealityProvider.
    /// The SplitScreenVirtualRealityProvider is used to render the scene twice - each time from a different eye.
    /// The two images are split on screen - either by using side-by-side or by using top-and-bottom split.
    /// </summary>
    public class SplitScreenVirtualRealityProvider : StereoscopicVirtualRealityProvider
    {
        /// <summary>
        /// Restores the full-size viewport after the per-eye half viewports, so the final resolve
        /// covers the whole back buffer.
        /// </summary>
        private ChangeBackBufferRenderingStep _changeBackBufferRenderingStep;

        private SplitScreenType _splitScreen;
        private float _imagesSeparationDistance;


        /// <summary>
        /// Gets or sets the SplitScreen type (top-bottom or left-right split).
        /// </summary>
        public SplitScreenType SplitScreen
        {
            get { return _splitScreen; }
            set
            {
                if (_splitScreen == value)
                    return;

                _splitScreen = value;
                NotifyDXSceneChange();
            }
        }

        /// <summary>
        /// Gets or sets the size (in pixel) of the area between the two (eye) images.
        /// </summary>
        public float ImagesSeparationDistance
        {
            get { return _imagesSeparationDistance; }
            set
            {
                // A near-equal value is ignored, so tiny float differences do not cause a scene
                // change notification.
                if (MathUtil.NearEqual(_imagesSeparationDistance, value))
                    return;

                _imagesSeparationDistance = value;
                NotifyDXSceneChange();
            }
        }

        /// <summary>
        /// SplitScreenVirtualRealityProvider constructor
        /// </summary>
        /// <param name="eyeSeparation">Eye separation in Units (same as model coordinates)</param>
        /// <param name="parallax">Parallax (same as model coordinates)</param>
        /// <param name="splitScreen">SplitScreen type - see the description of the SplitScreenType enum.</param>
        public SplitScreenVirtualRealityProvider(float eyeSeparation, float parallax, SplitScreenType splitScreen)
            : base(eyeSeparation, parallax, false)
        {
            // Passes false for prepareRenderTargetsForEachEye: both eyes render into one shared
            // render target, each in its own half.
            _splitScreen = splitScreen;
        }

        /// <summary>
        /// Left empty: this provider creates no GPU resources, because both eyes draw into the same
        /// back buffer.
        /// </summary>
        protected override void CreateResources(DXScene dxScene)
        {
        }

        protected override void InitializeRenderingSteps(DXScene dxScene)
        {
            base.InitializeRenderingSteps(dxScene);

            _changeBackBufferRenderingStep = new ChangeBackBufferRenderingStep("ResetViewportRenderingStep",
                                                                               "Resets the Viewport from split screen viewport to the final full screen viewport");
            // Added before the resolve step, so the full viewport is restored after both eye
            // halves are complete and before the resolve runs.
            dxScene.RenderingSteps.AddBefore(dxScene.DefaultResolveBackBufferRenderingStep, _changeBackBufferRenderingStep);
        }

        public override void UpdateRenderingContext(RenderingContext renderingContext, bool isNewFrame)
        {
            base.UpdateRenderingContext(renderingContext, isNewFrame);

            var currentEye = renderingContext.VirtualRealityContext.CurrentEye;

            var width = renderingContext.CurrentBackBufferDescription.Width;
            var height = renderingContext.CurrentBackBufferDescription.Height;

            // Floor and Ceiling keep odd sizes from overlapping: for a width of 1001, the left eye
            // uses 0 to 500 and the right eye starts at 501 with a width of 500.
            var halfWidth = width * 0.5f;
            var halfHeight = height * 0.5f;


            // Half the gap goes on each side. With a gap of 20, the left image moves 10 pixels
            // left or up, and the right image starts 10 pixels after the midpoint.
            var separationDistance = _imagesSeparationDistance * 0.5f;

            ViewportF viewport;

            if (currentEye == Eye.Left)
            {
                // Any type other than SideBySide is treated as TopAndBottom, including values
                // outside the enum.
                if (_splitScreen == SplitScreenType.SideBySide)
                {
                    viewport = new ViewportF(-separationDistance,
                                             0,
                                             (float)Math.Floor(halfWidth),
                                             height);
                }
                else // TopAndBottom
                {
                    viewport = new ViewportF(0,
                                             -separationDistance,
                                             width,
                                             (float)Math.Floor(halfHeight));
                }
            }
            else // Right eye
            {
                if (_splitScreen == SplitScreenType.SideBySide)
                {
                    viewport = new ViewportF((float)Math.Ceiling(halfWidth) + separationDistance,
                                             0,
                                             (float)Math.Floor(halfWidth),
                                             height);
                }
                else // TopAndBottom
                {
                    viewport = new ViewportF(0,
                                             (float)Math.Ceiling(halfHeight) + separationDistance,
                                             width,
                                             (float)Math.Floor(halfHeight));
                }
            }

            // Stored in the context as well as set on the device, so later steps read the same
            // viewport that is actually used.
            renderingContext.CurrentViewport = viewport;
            renderingContext.DeviceContext.Rasterizer.SetViewport(viewport);


            // Set the viewport for the single full screen resolve step
            if (isNewFrame && _changeBackBufferRenderingStep != null)
                _changeBackBufferRenderingStep.NewViewport = new ViewportF(0, 0, width, height);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing && _changeBackBufferRenderingStep != null)
            {
                // Removed from the scene's steps before disposing, so the scene never runs a
                // disposed step.
                if (parentDXScene != null)
                    parentDXScene.RenderingSteps.Remove(_changeBackBufferRenderingStep);

                _changeBackBufferRenderingStep.Dispose();
                _changeBackBufferRenderingStep = null;
            }

            base.Dispose(isDisposing);
        }


        /// <summary>
        /// Enumeration used to specify the SplitScreen type of the SplitScreenVirtualRealityProvider
        /// </summary>
        public enum SplitScreenType
        {
            /// <summary>
            /// The screen is split on left and right side - each half belongs to the corresponding eye (left and right image from camera are rendered to left and right screen area)
            /// </summary>
            SideBySide,
            /// <summary>
            /// The screen is split top and bottom - each half belongs to the corresponding eye (left and right image from camera are rendered to top and bottom screen area)
            /// </summary>
            TopAndBottom
        }
    }
}
