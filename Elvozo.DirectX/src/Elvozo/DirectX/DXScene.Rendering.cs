using System;
using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Color = SharpDX.Color;
using Color4 = SharpDX.Color4;
using Device = SharpDX.Direct3D11.Device;
using Format = SharpDX.DXGI.Format;

namespace Elvozo.DirectX
{
    public partial class DXScene
    {
        #region Public methods
        /// <summary>
        /// Renders this scene.
        /// </summary>
        /// <param name="forceRenderAll">Pass in true to force a complete re-render.</param>
        /// <returns>True if anything was rendered; otherwise, false.</returns>
        /// <exception cref="Elvozo.DirectX.DXEngineException">Cannot render DXScene because its MasterDXScene has been disposed</exception>
        public bool RenderScene(bool forceRenderAll)
        {
            bool isRenderingRequired;
            // A child scene always renders through its master and always forces an update. For a
            // root scene, forceRenderAll doubles as forceUpdate.
            if (this.MasterDXScene != null)
                isRenderingRequired = RenderSceneFromMaster(forceRenderAll, forceUpdate: true);
            else
                isRenderingRequired = RenderSingleScene(this.RenderingContext, forceRenderAll, forceUpdate: forceRenderAll);

            return isRenderingRequired;
        }

        /// <summary>
        /// Renders this scene.
        /// </summary>
        /// <param name="forceRender">Pass in true to skip all the pre-rendering checks and force a render.</param>
        /// <param name="forceUpdate">Pass false to prevent forcing a full update (normally only in virtual reality rendering).</param>
        /// <returns>True if anything was rendered; otherwise, false.</returns>
        /// <exception cref="Elvozo.DirectX.DXEngineException">Cannot render DXScene because its MasterDXScene has been disposed</exception>
        public bool RenderScene(bool forceRender, bool forceUpdate)
        {
            bool isRenderingRequired;
            if (this.MasterDXScene != null)
                isRenderingRequired = RenderSceneFromMaster(forceRender, forceUpdate);
            else
                isRenderingRequired = RenderSingleScene(this.RenderingContext, forceRender, forceUpdate);

            return isRenderingRequired;
        }

        /// <summary>
        /// Renders this scene with the specified RenderingContext.
        /// </summary>
        /// <param name="renderingContext">The rendering context to use</param>
        /// <param name="forceUpdate">Pass false to prevent forcing a full update (normally only in virtual reality rendering).</param>
        public void RenderScene(RenderingContext renderingContext, bool forceUpdate = true)
        {
            // Set camera ratio to match the current size of the renderTarget
            float aspectRatio;

            // A zero-sized target would give a zero or infinite aspect ratio, so in that case the
            // camera is left unchanged.
            if (Camera != null && renderingContext.CurrentBackBufferDescription.Width != 0 && renderingContext.CurrentBackBufferDescription.Height != 0)
            {
                aspectRatio = Camera.AspectRatio;
                // Example: a 1920x1080 target gives 1.777. The old ratio is restored after
                // rendering, so the main view is not affected.
                Camera.AspectRatio = (float)renderingContext.CurrentBackBufferDescription.Width / renderingContext.CurrentBackBufferDescription.Height;
            }
            else
            {
                // -1 marks "nothing to restore". A real aspect ratio is never negative.
                aspectRatio = -1;
            }

            RenderSingleScene(renderingContext, true, forceUpdate: forceUpdate);

            if (aspectRatio != -1 && Camera != null)
                Camera.AspectRatio = aspectRatio;
        }

        /// <summary>
        /// This method is called if RenderScene is called on a child DXScene.
        /// </summary>
        /// <param name="force">Pass in true to skip all the pre-rendering checks and force a render.</param>
        /// <param name="forceUpdate">Pass false to prevent forcing a full update.</param>
        /// <returns>True if anything was rendered; otherwise, false.</returns>
        /// <exception cref="Elvozo.DirectX.DXEngineException">Cannot render DXScene because its MasterDXScene has been disposed</exception>
        private bool RenderSceneFromMaster(bool force, bool forceUpdate)
        {
            // A disposed master has no device or queues left, so rendering through it would fail
            // deep in the pipeline. The exception here is explicit instead.
            if (this.MasterDXScene.IsDisposed)
                throw new DXEngineException("Cannot render DXScene because its MasterDXScene has been disposed");

            return this.MasterDXScene.RenderScene(this, force, forceUpdate);
        }

        /// <summary>
        /// Renders the childDXScene with the objects and rendering queues of this (master) DXScene.
        /// This method is called from childDXScene.RenderScene method if childDXScene.MasterDXScene is set.
        /// </summary>
        /// <param name="childDXScene">child DXScene</param>
        /// <param name="forceRender">pass true to force rendering the scene</param>
        /// <param name="forceUpdate">Pass false to prevent forcing a full update (normally only in virtual reality rendering).</param>
        public bool RenderScene(DXScene childDXScene, bool forceRender = true, bool forceUpdate = true)
        {
            #region Checks

            if (childDXScene == null)
                throw new System.ArgumentNullException("childDXScene");

            // The child's own dirty flags decide whether rendering is needed. The master's flags
            // are not considered at this point.
            if (!forceRender && childDXScene._dirtyFlags == ChangeNotifications.None)
                return false; // No render needed - nothing changed
            #endregion

            bool isRenderingRequired = childDXScene.UpdateStateInfoBeforeRender(forceUpdate) || forceRender;
            if (!isRenderingRequired)
                return false;

            // The frame number wraps before it reaches int.MaxValue, so the increment cannot
            // overflow, and comparisons with _lastFrameNumber stay valid.
            if (childDXScene.FrameNumber == Int32.MaxValue - 1)
                childDXScene.FrameNumber = 0;
            else
                childDXScene.FrameNumber++;

            int currentFrameNumber = FrameNumber;

            // RenderSingleScene increments FrameNumber, so setting the master to child - 1 makes
            // it render with exactly the child's frame number.
            this.FrameNumber = childDXScene.FrameNumber - 1; // FrameNumber is increased in RenderSingleScene

            ChangeNotifications previousDirtyFlags = _dirtyFlags;
            // The master renders with the child's changes. Camera and view are always marked
            // dirty, because the child's camera differs from the master's.
            _dirtyFlags = childDXScene._dirtyFlags | ChangeNotifications.CameraChanged |
                          ChangeNotifications.ViewChanged;

            // The child shares the master's queue list, so it renders the same collected objects
            // without collecting them again.
            childDXScene.RenderingQueues = this.RenderingQueues;

            int i;
            CameraDistanceSortedRenderingQueue cameraDistanceSortedRenderingQueue;

            for (i = 0; i < RenderingQueues.Count; i++)
            {
                cameraDistanceSortedRenderingQueue = RenderingQueues[i] as CameraDistanceSortedRenderingQueue;
                if (cameraDistanceSortedRenderingQueue != null)
                    cameraDistanceSortedRenderingQueue.Sort(childDXScene.RenderingContext, childDXScene.Camera, false);
            }


            // Assign lights
            childDXScene.Lights = this.Lights;

            var oldIsAutomaticallyUpdatingBeforeEachRender = IsAutomaticallyUpdatingBeforeEachRender;
            // Automatic updating is disabled for this call, because the scene graph belongs to the
            // master and must not be updated again on every child render.
            IsAutomaticallyUpdatingBeforeEachRender = false;

            var result = RenderSingleScene(childDXScene.RenderingContext, isRenderingRequired, forceUpdate: false, childDXScene: childDXScene); // now render childDXScene

            // The master's frame number and dirty flags are restored, so rendering a child does
            // not change when the master itself renders next.
            this.FrameNumber = currentFrameNumber;
            // The flags left after rendering (normally None) are moved back to the child, which
            // clears the child's pending changes.
            childDXScene._dirtyFlags = _dirtyFlags;

            _dirtyFlags = previousDirtyFlags;

            this.IsAutomaticallyUpdatingBeforeEachRender = oldIsAutomaticallyUpdatingBeforeEachRender;

            return result;
        }

        /// <summary>
        /// RenderToBitmap method renders the scene to an offscreen texture and calls the renderedTextureReadyCallback when the rendered image is available in CPU memory.
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="preferedMultisampling">preferred multi-sampling count</param>
        /// <param name="renderedTextureReadyCallback">renderedTextureReadyCallback is executed after the rendered frame is copied to CPU accessible memory</param>
        public void RenderToBitmap(int width, int height, int preferedMultisampling, BackBufferReadyEventHandler renderedTextureReadyCallback)
        {
            RenderToBitmap(width, height, preferedMultisampling, supersamplingCount: 1, renderedTextureReadyCallback: renderedTextureReadyCallback);
        }

        /// <summary>
        /// RenderToBitmap method renders the scene to an offscreen texture and calls the renderedTextureReadyCallback when the rendered image is available in CPU memory.
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="preferedMultisampling">preferred multi-sampling count</param>
        /// <param name="supersamplingCount">super-sampling count (1, 4, 16 or 64)</param>
        /// <param name="renderedTextureReadyCallback">renderedTextureReadyCallback is executed after the rendered frame is copied to CPU accessible memory</param>
        public void RenderToBitmap(int              width,
                                   int              height,
                                   int              preferedMultisampling,
                                   int              supersamplingCount,
                                   BackBufferReadyEventHandler renderedTextureReadyCallback)
        {
            if (this.DXDevice == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXDevice is initialized");

            // Only perfect squares are allowed, so that the supersampling factor (the square root)
            // is an integer: 1, 2, 4 or 8.
            switch (supersamplingCount)
            {
                case 1:
                case 4:
                case 16:
                case 64:
                    DisposeList objectsToDispose;
                    CustomRenderingContext renderingContext = CreateCustomRenderingContext(width, height, preferedMultisampling, supersamplingCount, DXDevice.StandardBufferFormat, DXDevice.StandardDepthStencilFormat, renderedTextureReadyCallback, null, out objectsToDispose);

                    if (VirtualRealityProvider != null)
                        renderingContext.VirtualRealityContext = VirtualRealityProvider.CreateVirtualRealityContext(renderingContext);

                    // This is captured before RenderToBitmap adds its own flag, so that afterwards
                    // the real pending changes can be re-flagged for the main view.
                    bool isDirty = _dirtyFlags != ChangeNotifications.None;
                    NotifyChange(ChangeNotifications.RenderToBitmap);

                    // An update is also needed when the scene was not updated for the current
                    // frame, even if nothing is marked dirty.
                    if (isDirty || _lastFrameNumber != FrameNumber)
                        Update();

                    var initializeRenderingStep = RenderingSteps.FindLast<InitializeRenderingStep>(false);
                    if (initializeRenderingStep != null)
                        initializeRenderingStep.IsInitializingFromDXScene = false;

                    var oldMultisampleCount = renderingContext.CurrentBackBufferDescription.SampleDescription.Count;
                    int memorizedMultisampleCount;

                    // Scene-level MSAA settings are swapped to match the custom buffers, because
                    // the depth buffer and the pipeline states must use the same sample count.
                    if (oldMultisampleCount != MultisampleCount)
                    {
                        memorizedMultisampleCount = MultisampleCount; // save it so that we can restore it after rendering
                        MultisampleCount = oldMultisampleCount;
                        _multisampleDescription = new SampleDescription(oldMultisampleCount, 0);
                    }
                    else
                    {
                        memorizedMultisampleCount = -1; // -1 means no restore is needed
                    }

                    var oldSupersamplingCount = SupersamplingCount;
                    if (supersamplingCount > 1)
                    {
                        SupersamplingCount = supersamplingCount;
                        // The resolve step must be set up for the bitmap's supersampling count,
                        // which can differ from the main view's count.
                        initializeRenderingStep?.UpdatedResolveBackBufferRenderingStep(this, supersamplingCount);
                    }

                    RenderScene(renderingContext, true);

                    if (memorizedMultisampleCount != -1)
                    {
                        MultisampleCount = memorizedMultisampleCount;
                        _multisampleDescription = new SampleDescription(memorizedMultisampleCount, 0);
                    }

                    // This is restored even when no supersampling was requested, so
                    // SupersamplingCount always returns to its previous value.
                    SupersamplingCount = oldSupersamplingCount;

                    if (initializeRenderingStep != null)
                        initializeRenderingStep.IsInitializingFromDXScene = true;

                    // Dispose created texture and render target views
                    objectsToDispose.Dispose();

                    if (isDirty)
                        NotifyChange(ChangeNotifications.BackBufferDirty);

                    break;

                default:
                    throw new System.ArgumentOutOfRangeException("supersamplingCount", "supersamplingCount value can only be 1, 4, 16 or 64.");
            }
        }


        /// <summary>
        /// Creates a CustomRenderingContext that renders to the specified back buffer.
        /// </summary>
        /// <param name="backBuffer">back buffer texture</param>
        /// <param name="backBufferDescription">back buffer description</param>
        /// <param name="backBufferRenderTargetView">back buffer RenderTargetView</param>
        /// <param name="depthStencilView">DepthStencilView</param>
        /// <param name="supersamplingCount">supersamplingCount value (only 1, 4, 16 or 64 are supported)</param>
        public CustomRenderingContext CreateCustomRenderingContext(Texture2D backBuffer, Texture2DDescription backBufferDescription, RenderTargetView backBufferRenderTargetView, DepthStencilView depthStencilView, int supersamplingCount)
        {
            if (backBuffer == null)
                throw new System.ArgumentNullException("backBuffer");

            if (backBufferRenderTargetView == null)
                throw new System.ArgumentNullException("backBufferRenderTargetView");

            var customRenderingContext = new CustomRenderingContext(this, this.DXDevice.ImmediateContext, this.DXDevice.ImmediateContextStatesManager);

            customRenderingContext.SetFinalBackBuffer(backBuffer, backBufferDescription, backBufferRenderTargetView);
            // No supersampling buffers are given here, so supersamplingCount greater than 1 only
            // affects the context's settings, not the allocated targets.
            customRenderingContext.SetBackBuffer(backBuffer, backBufferDescription, backBufferRenderTargetView, depthStencilView, supersamplingCount, false);

            customRenderingContext.UsedCamera     = Camera;
            customRenderingContext.CurrentViewport = new ViewportF(0, 0, backBufferDescription.Width, backBufferDescription.Height);

            return customRenderingContext;
        }

        /// <summary>
        /// Creates a CustomRenderingContext with new back buffers that can be used in RenderScene method.
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="preferedMultisampling">preferred multi-sampling count</param>
        /// <param name="renderedTextureReadyCallback">renderedTextureReadyCallback is executed after the rendered frame is copied to CPU accessible memory</param>
        /// <param name="objectsToDispose">list of created objects that need to be disposed after the CustomRenderingContext is not used any more</param>
        /// <returns>CustomRenderingContext that needs to be send to RenderScene method.</returns>
        public CustomRenderingContext CreateCustomRenderingContext(int width, int height, int preferedMultisampling, BackBufferReadyEventHandler renderedTextureReadyCallback, out DisposeList objectsToDispose)
        {
            return CreateCustomRenderingContext(width, height, preferedMultisampling, DXDevice.StandardBufferFormat, DXDevice.StandardDepthStencilFormat, renderedTextureReadyCallback, null, out objectsToDispose);
        }

        /// <summary>
        /// Creates a CustomRenderingContext with new back buffers that can be used in RenderScene method.
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="preferedMultisampling">preferred multi-sampling count</param>
        /// <param name="backBufferFormat">format of rendering back buffer</param>
        /// <param name="depthStencilFormat">format of depth stencil buffer</param>
        /// <param name="renderedTextureReadyCallback">renderedTextureReadyCallback is executed after the rendered frame is copied to CPU accessible memory</param>
        /// <param name="objectsToDispose">list of created objects that need to be disposed after the CustomRenderingContext is not used any more</param>
        /// <returns>CustomRenderingContext that needs to be send to RenderScene method.</returns>
        public CustomRenderingContext CreateCustomRenderingContext(int width, int height, int preferedMultisampling, SharpDX.DXGI.Format backBufferFormat, SharpDX.DXGI.Format depthStencilFormat, BackBufferReadyEventHandler renderedTextureReadyCallback, out DisposeList objectsToDispose)
        {
            return CreateCustomRenderingContext(width, height, preferedMultisampling, backBufferFormat, depthStencilFormat, renderedTextureReadyCallback, null, out objectsToDispose);
        }

        /// <summary>
        /// Creates a CustomRenderingContext with new back buffers that can be used in RenderScene method.
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="preferedMultisampling">preferred multi-sampling count</param>
        /// <param name="backBufferFormat">format of rendering back buffer</param>
        /// <param name="depthStencilFormat">format of depth stencil buffer</param>
        /// <param name="renderedTextureReadyCallback">renderedTextureReadyCallback is executed after the rendered frame is copied to CPU accessible memory</param>
        /// <param name="virtualRealityProvider">VirtualRealityProvider that will be used for CustomRenderingContext</param>
        /// <param name="objectsToDispose">list of created objects that need to be disposed after the CustomRenderingContext is not used any more</param>
        /// <returns>CustomRenderingContext that needs to be send to RenderScene method.</returns>
        public CustomRenderingContext CreateCustomRenderingContext(int width, int height, int preferedMultisampling, SharpDX.DXGI.Format backBufferFormat, SharpDX.DXGI.Format depthStencilFormat, BackBufferReadyEventHandler renderedTextureReadyCallback, VirtualRealityProviderBase virtualRealityProvider, out DisposeList objectsToDispose)
        {
            return CreateCustomRenderingContext(width, height, preferedMultisampling, 1, backBufferFormat, depthStencilFormat, renderedTextureReadyCallback, virtualRealityProvider, out objectsToDispose);
        }

        /// <summary>
        /// Creates a CustomRenderingContext with new back buffers that can be used in RenderScene method.
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="preferedMultisampling">preferred multi-sampling count</param>
        /// <param name="supersamplingCount">supersampling count value (1, 4, 16 or 64)</param>
        /// <param name="backBufferFormat">format of rendering back buffer</param>
        /// <param name="depthStencilFormat">format of depth stencil buffer</param>
        /// <param name="renderedTextureReadyCallback">renderedTextureReadyCallback is executed after the rendered frame is copied to CPU accessible memory</param>
        /// <param name="virtualRealityProvider">VirtualRealityProvider that will be used for CustomRenderingContext</param>
        /// <param name="objectsToDispose">list of created objects that need to be disposed after the CustomRenderingContext is not used any more</param>
        /// <returns>CustomRenderingContext that needs to be send to RenderScene method.</returns>
        public CustomRenderingContext CreateCustomRenderingContext(int width, int height, int preferedMultisampling, int supersamplingCount, SharpDX.DXGI.Format backBufferFormat, SharpDX.DXGI.Format depthStencilFormat, BackBufferReadyEventHandler renderedTextureReadyCallback, VirtualRealityProviderBase virtualRealityProvider, out DisposeList objectsToDispose)
        {
            DXDevice dxDevice = this.DXDevice;

            if (dxDevice == null)
                throw new DXEngineException("Cannot call CreateCustomRenderingContext before DXDevice is initialized");


            switch (supersamplingCount)
            {
                case 1:
                case 4:
                case 16:
                case 64:
                    // DirectX limits texture sizes to 16384 from feature level 11_0 and to 8192
                    // below it. The check applies to the requested output size, before
                    // supersampling.
                    if (dxDevice.DeviceCapabilities.FeatureLevel >= FeatureLevel.Level_11_0 && (width > 1024*16 || height > 1024*16) ||
                        dxDevice.DeviceCapabilities.FeatureLevel <  FeatureLevel.Level_11_0 && (width > 1024*8  || height > 1024*8) )
                        throw new DXEngineException(string.Format("Texture dimensions ({0}x{1}) exceeded the maximum supported values by DirectX (16384 for feature level 11 and 8192 for feature level 10)", width, height));

                    int superSamplingBufferWidth, superSamplingBufferHeight;
                    // The count is passed by ref because it can be reduced when the supersampled
                    // size would exceed the texture limit.
                    CalculateSuperSamplingDimensions(dxDevice, width, height, ref supersamplingCount, out superSamplingBufferWidth, out superSamplingBufferHeight);

                    // The device may support fewer samples than preferred. The returned
                    // description is what the buffers actually use.
                    SampleDescription multisampleDescription = dxDevice.GetUsedMultisamplingDescription(preferedMultisampling);

                    // create buffers and RenderTargetViews
                    objectsToDispose = new DisposeList();

                    // MSAA and SSAA buffers
                    var backBuffers = CreateBackBuffers(superSamplingBufferWidth, superSamplingBufferHeight, multisampleDescription, supersamplingCount, objectsToDispose);
                    
                    var backBufferDescription = dxDevice.CreateTexture2DDescription(width, height, DXDevice.NoMultisamplingSampleDescription, createRenderTarget: true, createAsShared: false, createAsCPUReadTexture: false, isShaderResource: false, format: backBufferFormat);
                    var backBuffer = dxDevice.CreateTexture2D(backBufferDescription);
                    objectsToDispose.Add(backBuffer);

                    Texture2DDescription stagingBackBufferDescription;
                    Texture2D stagingBackBuffer;
                    if (renderedTextureReadyCallback != null)
                    {
                        // A CPU-readable staging copy is created only when a callback will read
                        // the pixels.
                        stagingBackBufferDescription = dxDevice.CreateTexture2DDescription(width, height, DXDevice.NoMultisamplingSampleDescription, createRenderTarget: false, createAsShared: false, createAsCPUReadTexture: true, isShaderResource: false, format: backBufferFormat);
                        stagingBackBuffer = dxDevice.CreateTexture2D(stagingBackBufferDescription);
                        objectsToDispose.Add(stagingBackBuffer);
                    }
                    else
                    {
                        stagingBackBufferDescription = default(Texture2DDescription);
                        stagingBackBuffer = null;
                    }

                    var backBufferRenderTargetView = new RenderTargetView(Device, backBuffer);
                    objectsToDispose.Add(backBufferRenderTargetView);

                    // The depth buffer must match the render target in size and sample count, so
                    // it uses the supersampled size and the MSAA description.
                    var depthStencilView = dxDevice.CreateDepthStencilView(superSamplingBufferWidth, superSamplingBufferHeight, multisampleDescription, depthStencilFormat, "DepthStencilBuffer");

                    objectsToDispose.Add(depthStencilView);

                    if (dxDevice.IsDebugDevice)
                    {
                        backBuffer.DebugName = "CustomBackBuffer";
                        backBufferRenderTargetView.DebugName = "CustomRenderTargetView";
                        depthStencilView.DebugName = "CustomDepthStencilView";

                        if (stagingBackBuffer != null)
                            stagingBackBuffer.DebugName = "CustomStagingBackBuffer";
                    }

                    var renderingContext = new CustomRenderingContext(this, dxDevice.ImmediateContext, dxDevice.ImmediateContextStatesManager);

                    if (virtualRealityProvider != null)
                        renderingContext.VirtualRealityContext = virtualRealityProvider.CreateVirtualRealityContext(renderingContext);

                    renderingContext.SetFinalBackBuffer(backBuffer, backBufferDescription, backBufferRenderTargetView);

                    renderingContext.SetSupersamplingBackBuffers(backBuffers.ssaaBuffer, backBuffers.ssaaShaderResourceView, backBuffers.ssaaRenderTargetView);

                    // Rendering goes to the first intermediate target that exists: MSAA, then
                    // SSAA, then the final buffer. Later steps resolve or downsample it into the
                    // final buffer.
                    if (backBuffers.msaaBuffer != null)
                    {
                        renderingContext.SetBackBuffer(backBuffers.msaaBuffer, backBuffers.msaaBufferDescription, backBuffers.msaaRenderTargetView, depthStencilView, supersamplingCount, false);
                    }
                    else if (backBuffers.ssaaBuffer != null)
                    {
                        renderingContext.SetBackBuffer(backBuffers.ssaaBuffer, backBuffers.ssaaBufferDescription, backBuffers.ssaaRenderTargetView, depthStencilView, supersamplingCount, false);
                    }
                    else
                    {
                        renderingContext.SetBackBuffer(backBuffer, backBufferDescription, backBufferRenderTargetView, depthStencilView, 1, false);
                    }

                    if (stagingBackBuffer != null)
                        renderingContext.RegisterBackBufferMapping(stagingBackBuffer, stagingBackBufferDescription, renderedTextureReadyCallback);

                    renderingContext.UsedCamera      = Camera;
                    // The viewport covers the supersampled buffer, not the output size, so
                    // geometry fills the whole intermediate target.
                    renderingContext.CurrentViewport = new ViewportF(0, 0, superSamplingBufferWidth, superSamplingBufferHeight);

                    return renderingContext;
            }

            // Only reached for unsupported counts, because every supported case returns from
            // inside the switch.
            throw new System.ArgumentOutOfRangeException("supersamplingCount", "supersamplingCount value can only be 1, 4, 16 or 64.");
        }


        /// <summary>
        /// RenderSingleScene method is used internally to render a 3d scene with the specified RenderingContext.
        /// </summary>
        /// <param name="renderingContext">RenderingContext</param>
        /// <param name="force">Pass in true to skip all the pre-rendering checks and force a render.</param>
        /// <param name="forceUpdate">Pass false to prevent forcing a full update (normally only in virtual reality rendering).</param>
        /// <param name="childDXScene">child DXScene that is rendered with this DXScene; null when this DXScene is rendered</param>
        /// <exception cref="Elvozo.DirectX.DXEngineException">RenderScene can be only executed on the main rendering thread (the thread that was used to create the DXScene).</exception>
        private bool RenderSingleScene(RenderingContext renderingContext, bool force, bool forceUpdate = true, DXScene childDXScene = null)
        {
            // Re-entrant calls, for example from an event handler during rendering, are logged and
            // ignored instead of corrupting the frame state.
            if (_isRendering)
            {
                DXEngineLogger.WarnWithId(Logger, Id, "RenderScene called inside previous RenderScene call!");
                return false;
            }

            if (!this.IsOnMainRenderThread())
                throw new DXEngineException("DXScene.RenderScene can be only executed on the main rendering thread (the thread that was used to create the DXScene).");


            // This is set before the try block so that the finally clause always clears it, even
            // if an early return or an exception occurs.
            _isRendering = true;

            try
            {
                #region Early exit checks
                if (!IsInitialized)
                {
                    DXEngineLogger.WarnWithId(Logger, Id, "DXScene.RenderScene: cannot render - IsInitialized == false");
                    return false;
                }

                if (!IsEnabled && !force)
                    return false;

                // With zero size no buffers exist. A forced render logs a warning, while the
                // normal per-frame calls stay silent.
                if (MSAABackBuffer == null && SSAABackBuffer == null && BackBuffer == null)
                {
                    if (force)
                        DXEngineLogger.WarnWithId(Logger, Id, "DXScene.RenderScene: cannot render because no back buffer is initialized. Probably the size of DXScene is zero.");

                    return false;
                }

                if (RootNode == null)
                {
                    DXEngineLogger.Warn(Logger, "Nothing to render because RootNode is null");
                    // Without a root node, only a background color change can still produce a
                    // meaningful frame, the clear.
                    if ((_dirtyFlags & ChangeNotifications.BackgroundColorChanged) == 0) // If only BackgroundColor is changed then we should still render the scene
                        return false;
                }

                if (Camera == null)
                {
                    if (RootNode != null && RootNode.Bounds != null && !RootNode.Bounds.IsEmpty) // don't warn when scene has no objects
                        DXEngineLogger.Warn(Logger, "Cannot render scene because Camera is null");

                    if ((_dirtyFlags & ChangeNotifications.BackgroundColorChanged) == 0) // If only BackgroundColor is changed then we should still render the scene
                        return false;
                }
                #endregion


                #region Update

                if (IsAutomaticallyUpdatingBeforeEachRender)
                {
                    // The update runs at most once per frame number. RenderToBitmap or an explicit
                    // Update in the same frame has already done it.
                    if (FrameNumber > _lastFrameNumber)
                        Update();
                }
                else
                {
                    // The duration is zeroed so that statistics do not report a stale update time
                    // from an earlier frame.
                    _updateSceneNodesDurationTimeMs = 0;
                }

                if (!force && _dirtyFlags == ChangeNotifications.None)
                    return false;

                // This copy is taken before UpdateStateInfoBeforeRender, which can change the
                // flags. Event handlers and SetFrameInfo see what triggered the frame.
                var currentDirtyFlags = _dirtyFlags;

                bool isRenderingRequired;
                if (childDXScene == null)
                {
                    isRenderingRequired = UpdateStateInfoBeforeRender(forceUpdate) || force;

                    if (AfterUpdated != null)
                    {
                        if (_updateStatusEventArgs == null)
                        {
                            _updateStatusEventArgs = new UpdateStatusEventArgs(currentDirtyFlags, isRenderingRequired);
                        }
                        else
                        {
                            _updateStatusEventArgs.DXSceneDirtyFlags = currentDirtyFlags;
                            _updateStatusEventArgs.IsRenderNeeded    = isRenderingRequired;
                        }
                            
                        OnAfterUpdated(_updateStatusEventArgs);

                        // Handlers of AfterUpdated can cancel or force this frame by changing
                        // IsRenderNeeded.
                        isRenderingRequired = _updateStatusEventArgs.IsRenderNeeded;
                    }
                }
                else
                {
                    // When rendering child DXScene, UpdateStateInfoBeforeRender was already called in RenderScene(childDXScene, ...)
                    isRenderingRequired = force;
                }


                // The flags are cleared before rendering. Changes notified during rendering
                // therefore stay pending for the next frame instead of being lost.
                _dirtyFlags         = ChangeNotifications.None;
                sceneNodeDirtyFlags = SceneNode.SceneNodeDirtyFlags.Unchanged;

                // The scene nodes were updated and collected with their flags, so their flags are cleared with the scene's
                // (the next change of a node is notified again). A child DXScene leaves the master's nodes to the master.
                if (childDXScene == null && RootNode != null)
                    RootNode.CleanAllDirtyFlags();

                if (!isRenderingRequired)
                    return false;

                #endregion


                #region Render

                if (FrameNumber == Int32.MaxValue - 1)
                    FrameNumber = 0;
                else
                    FrameNumber++;

                renderingContext.SetFrameInfo(FrameNumber, currentDirtyFlags);

                // The sorted rendering queues (by material and by the distance from the camera) are sorted for this frame.
                // A child DXScene sorts the camera distance queues with its own camera in RenderScene(childDXScene).
                if (childDXScene == null)
                {
                    for (int i = 0; i < RenderingQueues.Count; i++)
                    {
                        var sortedRenderingQueue = RenderingQueues[i] as SortedRenderablePrimitiveRenderingQueue;
                        if (sortedRenderingQueue != null)
                            sortedRenderingQueue.Sort(renderingContext, Camera, false);
                    }
                }
                
                // Effects remember the last frame they were set up for. When another scene or a
                // child renders with the same frame numbers, the cached state would be wrong, so
                // it is reset.
                if (DXDevice.GetSceneCount() > 1 || childDXScene != null)
                {
                    // When the DXDevice is used by multiple DXScenes, reset the last used frame number on all effects
                    var effects = DXDevice.EffectsManager.Effects;
                    int effectsCount = effects.Count;
                    for (int i = 0; i < effectsCount; i++)
                        effects[i].ResetLastUsedFrameNumber();
                }

                if (childDXScene != null)
                    childDXScene.StartFrameStatistics();
                else
                    StartFrameStatistics();

                if (childDXScene != null && childDXScene.RenderingSteps != null)
                    childDXScene.RenderScenePrivate(renderingContext);
                else
                    RenderScenePrivate(renderingContext);

                if (Statistics != null)
                {
                    // Append the mesh update statistics that were collected in DXDevice
                    Statistics.MeshUpdatesCount += DXDevice.MeshUpdatesCount;
                    Statistics.MeshBytesUploaded += DXDevice.MeshBytesUploaded;

                    // The mesh upload counters are reset after they are added to this frame's
                    // statistics, so they are not counted twice.
                    DXDevice.IsMeasuringMeshUpdateStatistics = false;
                    DXDevice.MeshUpdatesCount = 0;
                    DXDevice.MeshBytesUploaded = 0;
                }

                if (childDXScene != null)
                    childDXScene.OnAfterFrameRendered(_onAfterFrameRenderedEventArgs);
                else
                    OnAfterFrameRendered(_onAfterFrameRenderedEventArgs);
                #endregion
            }
            catch (SharpDX.SharpDXException exc)
            {
                // Cleared explicitly before HandleDeviceRemoved, which can raise events that call
                // RenderScene again.
                _isRendering = false;

                // Device can be removed with changes in graphic card driver
                if (exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset)
                {
                    // If the device removal is handled by a subscriber, the render simply reports
                    // that nothing was rendered. Otherwise HandleDeviceRemoved throws.
                    HandleDeviceRemoved("Device removed in RenderScene", exc);

                    return false;
                }
                
                // Other DirectX errors are rethrown unchanged. The finally clause still clears
                // _isRendering.
                throw;
            }
            finally
            {
                _isRendering = false;
            }

            return true;
        }

        private void StartFrameStatistics()
        {
            if (DXDiagnostics.IsCollectingStatistics)
            {
                if (Statistics == null)
                    Statistics = new RenderingStatistics();

                Statistics.StartNewFrame(FrameNumber);

                // Append timings from Updating - the Statistics are started just before rendering and cannot be started at the time of updating
                Statistics.UpdateTimeMs = _updateSceneNodesDurationTimeMs + _updateStateInfoDurationTimeMs;

                DXDevice.ImmediateContextStatesManager.ResetChangesCount();
                return;
            }

            // no statistics
            if (Statistics != null)
                Statistics = null;
        }

        private void RenderScenePrivate(RenderingContext renderingContext)
        {
            if (pixEventsPending)
                DXDiagnostics.BeginCapture();

            // The steps form a linked list. Groups are entered through the stack below instead of
            // recursion, so nested groups need no extra call depth.
            RenderingStepBase currentRenderingStep = RenderingSteps.FirstRenderingStep;

            bool needsPixEventGrouping = DXDiagnostics.IsD3DPerformanceEventGroupingEnabled && DXDevice.IsDebugDevice;

            double currentElapsedTime = 0;

            RenderingStatistics statistics = renderingContext.DXScene.Statistics;
            var renderingStepGroupingStack = new Stack<RenderingStepBase>();

            while (true)
            {
                // The end of a list was reached. If it was a group's child list, execution
                // continues with the step that follows the group.
                if (currentRenderingStep == null)
                {
                    // We need to check if we are in RenderingStepsGroup
                    if (renderingStepGroupingStack.Count == 0)
                        break;

                    currentRenderingStep = renderingStepGroupingStack.Pop(); 

                    var lastRenderingStepGroup = currentRenderingStep as RenderingStepsGroup;
                    // The group's after-hook runs only once all of its children have finished.
                    if (lastRenderingStepGroup != null)
                        lastRenderingStepGroup.InvokeAfterRunningStep(renderingContext);

                    currentRenderingStep = currentRenderingStep.NextRenderingStep;

                    // If the group was the last step, the loop continues so that the stack can
                    // unwind an outer group.
                    if (currentRenderingStep == null)
                        continue;
                }

                // A disabled step, including a whole disabled group, is skipped, and execution
                // moves on to its NextRenderingStep.
                if (currentRenderingStep.IsEnabled)
                {
                    // RenderingStepsGroup doesn't run any rendering - it just holds a collection of child rendering steps
                    var renderingStepGroup = currentRenderingStep as RenderingStepsGroup;
                    if (renderingStepGroup != null)
                    {
                        renderingStepGroup.InvokeBeforeRunningStep(renderingContext);

                        // Save group step on the stack; this way after the group steps are executed we can run the steps that follow the group
                        renderingStepGroupingStack.Push(renderingStepGroup);

                        // And start executing group's steps
                        currentRenderingStep = renderingStepGroup.Children.FirstRenderingStep;

                        // The next iteration takes the first child as any other step (a disabled
                        // one is skipped, a nested group is entered). An empty group leaves a null
                        // current step, so the next iteration pops the group and continues after it.
                        continue;
                    }


                    var renderingStepsFlowControl = currentRenderingStep as RenderingStepsFlowControl;
                    if (renderingStepsFlowControl != null)
                    {
                        renderingStepsFlowControl.Run(renderingContext);
                        // Flow-control steps choose the next step themselves, which allows jumping
                        // or repeating. This is why the normal NextRenderingStep advance is
                        // bypassed.
                        currentRenderingStep = renderingStepsFlowControl.GetNextExecutedRenderingStep();
                        continue;
                    }

                    if (needsPixEventGrouping)
                    {
                        try
                        {
                            DXDiag_BeginPixEvent(Color.Orange, currentRenderingStep.Name ?? currentRenderingStep.GetType().Name);
                        }
                        catch (System.Exception ex)
                        {
                            // A failed PIX event is logged only once per scene, so a missing
                            // diagnostics runtime does not fill the log every frame.
                            if (!_isPixEventErrorLogged)
                            {
                                DXEngineLogger.ErrorExceptionWithId(Logger, Id, "Error calling BeginPixEvent: " + ex.Message, ex);
                                _isPixEventErrorLogged = true;
                            }
                        }
                    }

                    if (statistics != null)
                        currentElapsedTime = statistics.ElapsedTimeInMs;

                    currentRenderingStep.Run(renderingContext);

                    if (currentRenderingStep == DefaultRenderObjectsRenderingStep && _trialInfoText != null && UpdateTrialText())
                        _trialInfoText.Render(renderingContext);
                    
                    if (statistics != null)
                        currentRenderingStep.SaveExecutionTimeStatistics(statistics.ElapsedTimeInMs - currentElapsedTime, statistics);

                    if (needsPixEventGrouping)
                    {
                        try
                        {
                            DXDiag_EndPixEvent();
                        }
                        catch
                        {
                        }
                    }
                }

                currentRenderingStep = currentRenderingStep.NextRenderingStep;
            }

            // The capture ends only after all steps have run, so a requested capture contains
            // exactly one whole frame.
            if (pixEventsPending)
            {
                DXDiagnostics.EndCapture();
                pixEventsPending = false;
            }
        }

        /// <summary>
        /// NoInlining keeps the PixEventsHelper reference in its own method, so it is resolved only
        /// when PIX grouping is actually used.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DXDiag_BeginPixEvent(Color color, string eventName)
        {
            PixEventsHelper.BeginEvent(color, eventName);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DXDiag_EndPixEvent()
        {
            PixEventsHelper.EndEvent();
        }


        private void UpdateTrialState()
        {
            if (Width > 0 && Width < 256)
                return;

            if (_trialInfoText == null)
            {
                _trialInfoText = new SpriteBatch(this, 1, "TrialInfo");
                _trialInfoText.UseDeviceIndependentUnits = true;
            }

            if (_trialInfoTextTexture == null && Device != null)
            {
                System.IO.Stream resourceStream = typeof(DXScene).Assembly.GetManifestResourceStream(TrialInfoResourceName);

                if (resourceStream != null)
                {
                    var imageBytes = new byte[resourceStream.Length];
                    resourceStream.Read(imageBytes, 0, (int)resourceStream.Length);

                    _trialInfoTextTexture = CreateSpriteTexture(DXDevice, imageBytes, TrialInfoTextWidth, TrialInfoTextHeight, imageByteLength: 512, textureFormat: Format.B8G8R8A8_UNorm);
                }
            }


            // Every call restarts the display period, so the info is shown for
            // TrialInfoDisplaySeconds from the latest activation.
            _trialInfoActivatedDateTime = System.DateTime.Now.AddSeconds(TrialInfoDisplaySeconds);

            UpdateTrialText();
        }

        private bool UpdateTrialText()
        {
            if (_trialInfoText == null || _trialInfoTextTexture == null)
                return false;

            System.TimeSpan trialRemainingTime = _trialInfoActivatedDateTime - System.DateTime.Now;
            double seconds = trialRemainingTime.TotalSeconds;
            if (seconds < 0)
            {
                DisposeTrial();
                return false;
            }

            float trialAlpha;
            // Full opacity is 0.6. In the last second the alpha fades linearly: 0.5 seconds left
            // gives 0.3.
            if (seconds > 1)
                trialAlpha = 0.6f;
            else
                trialAlpha = 0.6f * (float)seconds;

            // The sprite is redrawn only after a change of more than 0.05, which limits batch
            // rebuilds to about a dozen during the fade.
            if (System.Math.Abs(_trialInfoTextAlpha - trialAlpha) > 0.05)
            {
                _trialInfoText.Begin(DXDevice.CommonStates.PremultipliedAlphaBlend, (SamplerState)null, (DepthStencilState)null, (RasterizerState)null, (Elvozo.DirectX.Effects.SpriteEffect)null);

                _trialInfoText.Draw(_trialInfoTextTexture, new SharpDX.RectangleF(20, 20, 64, 32), false, new Color4(1.0f, 1.0f, 1.0f, trialAlpha));

                _trialInfoText.End();

                _trialInfoTextAlpha = trialAlpha;
            }

            return true;
        }


        private ShaderResourceView CreateSpriteTexture(DXDevice dxDevice, byte[] imageBytes, int textWidth, int textHeight, int imageByteLength, Format textureFormat)
        {
            var texture2DDesc = new Texture2DDescription
            {
                Width = textWidth,
                Height = textHeight,
                ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0),
                CpuAccessFlags = CpuAccessFlags.None,
                Format = textureFormat
            };

            // Mipmaps are generated only with filtering better than bilinear. Point and bilinear
            // sampling would not use them.
            bool useHighQualityRendering = dxDevice.CommonStates.TextureFiltering != TextureFilteringTypes.Point && dxDevice.CommonStates.TextureFiltering != TextureFilteringTypes.Bilinear;
            if (useHighQualityRendering)
            {
                // 0 mip levels means the full chain. GenerateMipMaps requires the texture to be
                // bound as a render target as well.
                texture2DDesc.MipLevels = 0;
                texture2DDesc.Usage = ResourceUsage.Default;
                texture2DDesc.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
                texture2DDesc.OptionFlags = ResourceOptionFlags.GenerateMipMaps;

                using (var textTexture = new Texture2D(dxDevice.Device, texture2DDesc))
                {
                    var textureShaderResourceViewDesc = new ShaderResourceViewDescription();
                    textureShaderResourceViewDesc.Format = texture2DDesc.Format;
                    textureShaderResourceViewDesc.Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D;
                    // -1 exposes all mip levels that were created, starting from the most detailed
                    // one.
                    textureShaderResourceViewDesc.Texture2D = new ShaderResourceViewDescription.Texture2DResource() { MipLevels = -1, MostDetailedMip = 0 };

                    var textureShaderResourceView = new ShaderResourceView(dxDevice.Device, textTexture, textureShaderResourceViewDesc);

                    dxDevice.ImmediateContext.UpdateSubresource(imageBytes, textTexture, 0, imageByteLength);
                    dxDevice.ImmediateContext.GenerateMips(textureShaderResourceView);

                    // The view holds its own reference to the texture, so the texture object can
                    // be released here. The using block disposes it once more.
                    textTexture.Dispose();

                    return textureShaderResourceView;
                }
            }

            // Low quality texturing = create texture without mipmaps:
            texture2DDesc.MipLevels = 1;
            texture2DDesc.Usage = ResourceUsage.Default;
            texture2DDesc.BindFlags = BindFlags.ShaderResource;
            texture2DDesc.OptionFlags = ResourceOptionFlags.None;

            // The array is pinned so that its address stays valid while DirectX copies the initial
            // data in the texture constructor.
            var dataPointer = System.Runtime.InteropServices.GCHandle.Alloc(imageBytes, System.Runtime.InteropServices.GCHandleType.Pinned);

            var databox = new DataBox(dataPointer.AddrOfPinnedObject(), imageByteLength, imageBytes.Length);

            using (var textTexture = new Texture2D(dxDevice.Device, texture2DDesc, new[] { databox }))
            {
                var textureShaderResourceViewDesc = new ShaderResourceViewDescription();
                textureShaderResourceViewDesc.Format = texture2DDesc.Format;
                textureShaderResourceViewDesc.Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D;
                textureShaderResourceViewDesc.Texture2D = new ShaderResourceViewDescription.Texture2DResource() { MipLevels = useHighQualityRendering ? -1 : 1, MostDetailedMip = 0 };

                var textureShaderResourceView = new ShaderResourceView(dxDevice.Device, textTexture, textureShaderResourceViewDesc);

                // Unpinning is safe after the texture is created, because the data has already
                // been copied into GPU memory.
                dataPointer.Free();

                return textureShaderResourceView;
            }
        }

        private void DisposeTrial()
        {
            if (_trialInfoTextTexture != null)
            {
                _trialInfoTextTexture.Dispose();
                _trialInfoTextTexture = null;
            }

            if (_trialInfoText != null)
            {
                _trialInfoText.Dispose();
                _trialInfoText = null;
            }
        }

        /// <summary>
        /// Creates a new SpriteBatch that is rendered by the DefaultRenderSpritesRenderingStep.
        /// </summary>
        /// <param name="name">optional name</param>
        /// <returns>SpriteBatch</returns>
        public SpriteBatch CreateSpriteBatch(string name = null)
        {
            return CreateSpriteBatch(DefaultRenderSpritesRenderingStep, name);
        }

        /// <summary>
        /// Creates a new SpriteBatch that is rendered by the specified RenderSpritesRenderingStep.
        /// </summary>
        /// <param name="renderSpritesRenderingStep">RenderSpritesRenderingStep</param>
        /// <param name="name">optional name</param>
        /// <returns>SpriteBatch</returns>
        public SpriteBatch CreateSpriteBatch(RenderSpritesRenderingStep renderSpritesRenderingStep, string name = null)
        {
            if (renderSpritesRenderingStep == null)
                throw new ArgumentNullException("renderSpritesRenderingStep");

            var spriteBatch = new SpriteBatch(this, name);
            renderSpritesRenderingStep.SpriteBatches.Add(spriteBatch);

            // The default sprites step is added only when the first batch is created, so scenes
            // without sprites do not pay for an empty step. It is inserted before the Complete
            // step.
            if (renderSpritesRenderingStep == DefaultRenderSpritesRenderingStep && !RenderingSteps.Contains(DefaultRenderSpritesRenderingStep))
                RenderingSteps.AddBefore(DefaultCompleteRenderingStep, DefaultRenderSpritesRenderingStep);

            return spriteBatch;
        }

        /// <summary>
        /// Removes the SpriteBatch from the RenderSpritesRenderingStep that renders it.
        /// </summary>
        /// <param name="spriteBatch">SpriteBatch</param>
        public void RemoveSpriteBatch(SpriteBatch spriteBatch)
        {
            if (spriteBatch == null)
                return;

            // The default step is searched first. Only then are any other sprite steps in the list
            // scanned.
            if (DefaultRenderSpritesRenderingStep.SpriteBatches.Contains(spriteBatch))
            {
                RemoveSpriteBatch(spriteBatch, DefaultRenderSpritesRenderingStep);
                return;
            }

            foreach (RenderingStepBase renderingStep in RenderingSteps)
            {
                var renderSpritesRenderingStep = renderingStep as RenderSpritesRenderingStep;
                if (renderSpritesRenderingStep != null && renderSpritesRenderingStep != DefaultRenderSpritesRenderingStep && renderSpritesRenderingStep.SpriteBatches.Contains(spriteBatch))
                {
                    RemoveSpriteBatch(spriteBatch, renderSpritesRenderingStep);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes the SpriteBatch from the specified RenderSpritesRenderingStep.
        /// </summary>
        /// <param name="spriteBatch">SpriteBatch</param>
        /// <param name="renderSpritesRenderingStep">RenderSpritesRenderingStep</param>
        public void RemoveSpriteBatch(SpriteBatch spriteBatch, RenderSpritesRenderingStep renderSpritesRenderingStep)
        {
            if (spriteBatch == null)
                return;

            if (renderSpritesRenderingStep == null)
                throw new ArgumentNullException("renderSpritesRenderingStep");

            renderSpritesRenderingStep.SpriteBatches.Remove(spriteBatch);

            if (renderSpritesRenderingStep == DefaultRenderSpritesRenderingStep && renderSpritesRenderingStep.SpriteBatches.Count == 0)
                RenderingSteps.Remove(renderSpritesRenderingStep);
        }
        #endregion
    }
}
