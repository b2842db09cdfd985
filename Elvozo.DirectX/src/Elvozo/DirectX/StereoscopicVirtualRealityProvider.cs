using Elvozo.DirectX.Cameras;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// StereoscopicVirtualRealityProvider class is an base class for classes that render the scene twice - each time from a different eye.
    /// The StereoscopicVirtualRealityProvider does not produce any visual output.
    /// </summary>
    public abstract class StereoscopicVirtualRealityProvider : VirtualRealityProviderBase
    {
        protected BeginVirtualRealityRenderingStep beginVirtualRealityRenderingStep;

        protected RenderingStepsLoop renderingStepsLoop;

        protected StereoscopicCamera stereoscopicCamera;


        /// <summary>
        /// When true, the loop wraps the prepare and resolve steps, so each eye gets its own render
        /// targets; when false, both eyes share the targets prepared once.
        /// </summary>
        private readonly bool _prepareRenderTargetsForEachEye;

        private VirtualRealityContext _virtualRealityContext;

        private float _eyeSeparation;
        private float _parallax;
        private bool _invertLeftRightView;


        /// <summary>
        /// Gets or sets a value that represents the eye separation in Units (same as model coordinates).
        /// </summary>
        public float EyeSeparation
        {
            get { return _eyeSeparation; }
            set
            {
                if (MathUtil.NearEqual(_eyeSeparation, value))
                    return;

                _eyeSeparation = value;
                NotifyDXSceneChange();
            }
        }

        /// <summary>
        /// Gets or sets a value that represents the parallax (same as model coordinates).
        /// </summary>
        public float Parallax
        {
            get { return _parallax; }
            set
            {
                if (MathUtil.NearEqual(_parallax, value))
                    return;

                _parallax = value;
                NotifyDXSceneChange();
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates if the images from left and right eyes should be swapped (same as InvertLeftRightView in StereoscopicCamera).
        /// </summary>
        public bool InvertLeftRightView
        {
            get { return _invertLeftRightView; }
            set
            {
                if (_invertLeftRightView == value)
                    return;

                _invertLeftRightView = value;
                NotifyDXSceneChange();
            }
        }


        /// <summary>
        /// StereoscopicVirtualRealityProvider constructor
        /// </summary>
        /// <param name="eyeSeparation">Eye separation in Units (same as model coordinates)</param>
        /// <param name="parallax">Parallax (same as model coordinates)</param>
        /// <param name="prepareRenderTargetsForEachEye">A value that shows if only loop are added to the RenderingsSteps list or the whole rendering process will be included in the loop.</param>
        public StereoscopicVirtualRealityProvider(float eyeSeparation, float parallax, bool prepareRenderTargetsForEachEye)
        {
            _eyeSeparation = eyeSeparation;
            _parallax = parallax;
            _prepareRenderTargetsForEachEye = prepareRenderTargetsForEachEye;
        }


        protected override void InitializeRenderingSteps(DXScene dxScene)
        {
            // Runs first because the scene may have been replaced or may have dropped its old
            // steps, and steps must not be added twice.
            CleanupOldResources();


            beginVirtualRealityRenderingStep = new BeginVirtualRealityRenderingStep("BeginVirtualRealityRenderingStep");

            if (_prepareRenderTargetsForEachEye)
            {
                dxScene.RenderingSteps.AddBefore(dxScene.DefaultPrepareRenderTargetsRenderingStep, beginVirtualRealityRenderingStep);
            }
            else
            {
                dxScene.RenderingSteps.AddAfter(dxScene.DefaultPrepareRenderTargetsRenderingStep, beginVirtualRealityRenderingStep);
            }



            // The loop jumps back to the begin step for as long as the predicate returns true,
            // which is exactly one extra pass for the right eye.
            renderingStepsLoop = new RenderingStepsLoop("RepeatVirtualRealityLoop", beginVirtualRealityRenderingStep, ShouldNextStepsBeExecuted);

            if (_prepareRenderTargetsForEachEye)
            {
                // With per-eye targets, the loop goes after the resolve, so the resolve runs once
                // for each eye.
                dxScene.RenderingSteps.AddAfter(dxScene.DefaultResolveBackBufferRenderingStep, renderingStepsLoop);
            }
            else
            {
                dxScene.RenderingSteps.AddBefore(dxScene.DefaultResolveBackBufferRenderingStep, renderingStepsLoop);
            }
        }

        public override VirtualRealityContext CreateVirtualRealityContext(RenderingContext renderingContext)
        {
            // We can keep one instance of VirtualRealityContext because it is only set during StereoscopicVirtualRealityProvider's RenderingSteps
            _virtualRealityContext = new VirtualRealityContext(this);
            return _virtualRealityContext;
        }
        

        public override void UpdateRenderingContext(RenderingContext renderingContext, bool isNewFrame)
        {
            var virtualRealityContext = renderingContext.VirtualRealityContext;
            if (virtualRealityContext == null)
                throw new System.Exception("VirtualRealityContext is not initialized when calling StereoscopicVirtualRealityProvider.UpdateRenderingContext");


            Eye currentEye;

            // The first call in a frame always means the left eye and any later call means the
            // right eye, so there are exactly two calls per frame.
            if (isNewFrame)
            {
                // We need to update the stereoscopicCamera when isNewFrame - this is done at the beginning or at the end of the RepeatVirtualRealityLoop
                var currentCamera = renderingContext.DXScene.Camera;

                // The stereo camera is rebuilt only when the scene camera changes, so its state
                // carries over between frames.
                if (stereoscopicCamera == null || stereoscopicCamera.OriginalCamera != currentCamera)
                    stereoscopicCamera = new StereoscopicCamera(currentCamera);

                currentEye = Eye.Left;
            }
            else
            {
                currentEye = Eye.Right;
            }

            virtualRealityContext.CurrentEye = currentEye;


            // These are pushed on every call so that setting changes take effect at the next eye,
            // without rebuilding the camera.
            stereoscopicCamera.CurrentEye = currentEye;
            stereoscopicCamera.EyeSeparation = EyeSeparation;
            stereoscopicCamera.Parallax = Parallax;
            stereoscopicCamera.InvertLeftRightView = InvertLeftRightView;
            renderingContext.UsedCamera = stereoscopicCamera;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CleanupOldResources();

            base.Dispose(disposing);
        }

        /// <summary>
        /// CleanupOldResources is called from InitializeRenderingSteps (because we do not know if the dxscene was changed and disposed its rendering steps).
        /// </summary>
        private void CleanupOldResources()
        {
            if (beginVirtualRealityRenderingStep != null)
            {
                if (parentDXScene != null)
                    parentDXScene.RenderingSteps.Remove(beginVirtualRealityRenderingStep);

                beginVirtualRealityRenderingStep.Dispose();
                beginVirtualRealityRenderingStep = null;
            }

            if (renderingStepsLoop != null)
            {
                if (parentDXScene != null)
                    parentDXScene.RenderingSteps.Remove(renderingStepsLoop);

                renderingStepsLoop.Dispose();
                renderingStepsLoop = null;
            }
        }

        // This predicate is used by the RenderingStepsLoop
        private bool ShouldNextStepsBeExecuted(RenderingContext renderingContext)
        {
            // Only repeats after the left eye; once the right eye is done, the loop exits.
            // Disabling the provider also stops the repeat.
            return IsEnabled && renderingContext.VirtualRealityContext != null && renderingContext.VirtualRealityContext.CurrentEye == Eye.Left;
        }
    }
}
