/*
 * Creates, resizes and releases the GPU resources a DXScene renders into: an optional swap chain,
 * the final back buffer, optional multisampled and supersampled render targets, the depth stencil
 * view and a CPU-readable staging copy. InitializeSwapChain and InitializeBackBuffer both go
 * through InitializeScenePrivate, which ensures the device, builds a new RenderingContext and then
 * calls InitializeBuffersPrivate; Resize and CreateAndUseStagingBuffer reuse that same buffer
 * builder. The buffer properties, _multisampleDescription and RenderingContext are shared state,
 * and the RenderingContext must exist before buffers are built because the builder registers each
 * buffer on it. The file also attaches virtual reality and shadow providers, keeps the
 * post-processing and default rendering steps in step, and tears everything down in Dispose.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Elvozo.DirectX.PostProcessing;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX
{
    public partial class DXScene
    {
        #region Public methods

        /// <summary>
        /// Initializes the DXScene so that it renders to a SwapChain that is created for the specified window handle.
        /// </summary>
        /// <param name="hWnd">window handle</param>
        /// <param name="width">width of the rendering area</param>
        /// <param name="height">height of the rendering area</param>
        /// <param name="preferedMultisampleCount">preferred multi-sampling count</param>
        /// <param name="supersamplingCount">super-sampling count (1, 4, 16 or 64)</param>
        /// <param name="dpiScaleX">DPI scale in X dimension</param>
        /// <param name="dpiScaleY">DPI scale in Y dimension</param>
        /// <exception cref="Elvozo.DirectX.DXEngineException">Cannot call InitializeBuffers before InitializeDevice</exception>
        public void InitializeSwapChain(IntPtr hWnd, int width, int height, int preferedMultisampleCount, int supersamplingCount = 1, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f)
        {
            // A zero handle is rejected here because InitializeScenePrivate treats IntPtr.Zero as
            // the request for offscreen rendering. Without this check the call would quietly turn
            // into a back-buffer-only initialization.
            if (hWnd == IntPtr.Zero)
            {
                // ArgumentNullException derives from ArgumentException, so the same object can be
                // passed to the logger and then thrown.
                ArgumentException exc = new System.ArgumentNullException("hWnd");

                DXEngineLogger.FatalExceptionWithIdAndMessage(Logger, Id, "InitializeWithSwapChain error", exc);
                throw exc;
            }

            InitializeScenePrivate(hWnd, width, height, preferedMultisampleCount, supersamplingCount, dpiScaleX, dpiScaleY);
        }

        /// <summary>
        /// Initializes the DXScene so that it renders to a back buffer (without SwapChain).
        /// </summary>
        /// <param name="width">width of the rendering area</param>
        /// <param name="height">height of the rendering area</param>
        /// <param name="preferedMultisampleCount">preferred multi-sampling count</param>
        /// <param name="supersamplingCount">super-sampling count (1, 4, 16 or 64)</param>
        /// <param name="dpiScaleX">DPI scale in X dimension</param>
        /// <param name="dpiScaleY">DPI scale in Y dimension</param>
        /// <exception cref="Elvozo.DirectX.DXEngineException">Cannot call InitializeBuffers before InitializeDevice</exception>
        public void InitializeBackBuffer(int width, int height, int preferedMultisampleCount, int supersamplingCount = 1, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f)
        {
            // Passing IntPtr.Zero selects the offscreen path: any existing swap chain is disposed
            // and the final image goes to a texture.
            InitializeScenePrivate(IntPtr.Zero, width, height, preferedMultisampleCount, supersamplingCount, dpiScaleX, dpiScaleY);
        }

        /// <summary>
        /// The order of the steps matters. First the device is ensured and multisampling is
        /// resolved. Then the swap chain is created or dropped and a fresh RenderingContext is
        /// made. Buffers are built only for a positive size. After that come post processes, an All
        /// dirty flag and license handling. IsInitialized is set last, so RenderSingleScene and
        /// Update, which return early while it is false, ignore a scene whose setup threw partway.
        /// </summary>
        private void InitializeScenePrivate(IntPtr hWnd, int width, int height, int preferedMultisampleCount, int supersamplingCount, float dpiScaleX, float dpiScaleY)
        {
            if (Device == null)
                InitializeDevice();

            // InitializeDevice is virtual, so an override can leave Device null. In that case
            // initialization stops silently and IsInitialized stays false.
            if (Device == null)
                return;


            // The property documentation notes that the used count can differ from the preferred
            // one. MultisampleCount therefore records the granted description and not the
            // requested number.
            _multisampleDescription = DXDevice.GetUsedMultisamplingDescription(preferedMultisampleCount);

            // Save to variables
            MultisampleCount = _multisampleDescription.Count;
            // This is stored before the buffers exist. InitializeBuffersPrivate overwrites it with
            // the count it actually used, which is lower when the supersampled size exceeds the
            // texture limit.
            SupersamplingCount = supersamplingCount;    

            if (hWnd != IntPtr.Zero)
            {
                InitializeSwapChain(hWnd, width, height);
            }
            else
            {
                // On the offscreen path a swap chain left from an earlier InitializeSwapChain call
                // is released. The new RenderingContext below is then created with a null swap
                // chain.
                if (SwapChain != null)
                {
                    SwapChain.Dispose();
                    SwapChain = null;
                }
            }

            // The context must exist before InitializeBuffers: InitializeBuffersPrivate calls
            // SetSupersamplingBackBuffers, RegisterBackBufferMapping and SetFinalBackBuffer on it.
            // The context also carries the swap chain used later by Resize and IsSwapChainCreated.
            this.RenderingContext = new RenderingContext(this, this.DXDevice.ImmediateContext, this.DXDevice.ImmediateContextStatesManager, SwapChain, "MainThread-RenderingContext");

            // A provider that was set before the scene was initialized gets its context bound to
            // this new RenderingContext. InitializeVirtualRealityRendering only does this when a
            // context already exists.
            if (VirtualRealityProvider != null)
                this.RenderingContext.VirtualRealityContext = VirtualRealityProvider.CreateVirtualRealityContext(this.RenderingContext);

            // RaiseAfterFrameInitialized and RaiseAfterObjectsRendered reuse this instance when
            // they are raised for the main context, which avoids an allocation on every frame.
            _onAfterFrameRenderedEventArgs = new RenderingEventArgs(this.RenderingContext);

            // With a zero size no buffers can be made. _isEnabled becomes null, so the IsEnabled
            // setter refuses true until a later Resize with a positive size builds the buffers and
            // sets it to true.
            if (width > 0 && height > 0)
            {
                InitializeBuffers(width, height, supersamplingCount, dpiScaleX, dpiScaleY);
                _isEnabled = true;
            }
            else
            {
                // Only an enabled state is reset to null. An explicit false stays false, so a
                // scene disabled by the caller is not re-enabled by a later Resize.
                if (_isEnabled != null && _isEnabled.Value == true)
                    _isEnabled = null;
            }
            
            // Post processes already in the collection are initialized here. Items added later are
            // initialized by PostProcesses_CollectionChanged, which ignores changes until
            // IsInitialized is true.
            InitializePostProcesses();

            // First frame should be fully recalculated
            NotifyChange(ChangeNotifications.All);

            LicenseValidator.ValidateDXEngine(this);

            // While the trial status is activated, UpdateTrialState prepares the trial info
            // sprite. It returns early for widths from 1 to 255.
            if (LicenseStatus.Trial.IsActivated)
                UpdateTrialState();

            IsInitialized = true;
        }

        /// <summary>
        /// Method that initializes the DXDevice if it was not already initialized.
        /// Normally called from DXScene.InitializeBackBuffer or DXScene.InitializeSwapChain methods.
        /// </summary>
        public virtual void InitializeDevice()
        {
            // Device is copied from DXDevice.Device, and a DXDevice can be shared by many scenes.
            // The first scene to initialize creates the device, and later scenes only pick up the
            // existing reference.
            if (Device != null)
                return;

            if (this.DXDevice.Device == null)
            {
                try
                {
                    // A failure is logged with the scene id and rethrown with its original stack.
                    this.DXDevice.InitializeDevice();
                }
                catch (Exception exc)
                {
                    DXEngineLogger.FatalExceptionWithIdAndMessage(Logger, Id, "Error in DXDevice.InitializeDevice: " + exc.Message, exc);
                    throw;
                }

                // This covers a DXDevice call that returned normally but produced no device.
                if (this.DXDevice.Device == null)
                    throw new DeviceCreationException("Cannot create DirectX device in DXEngine");
            }


            Device = this.DXDevice.Device;
        }

        /// <summary>
        /// Creates the SwapChain for the specified window handle.
        /// </summary>
        /// <param name="hWnd">The handle to the window in which the scene will be rendered.</param>
        /// <param name="width">The width of the rendered scene area in pixels.</param>
        /// <param name="height">The height of the rendered scene area in pixels.</param>
        protected virtual void InitializeSwapChain(IntPtr hWnd, int width, int height)
        {
            if (Device == null)
                throw new DXEngineException("Cannot call InitializeBuffers before InitializeDevice");

            if (hWnd == IntPtr.Zero)
                throw new ArgumentException("InitializeSwapChain called without initializing hWnd", "hWnd");

            // Non-positive sizes are clamped to 1x1 so a swap chain can still be created for a
            // window that currently has no area. InitializeScenePrivate skips building buffers for
            // such sizes.
            if (width <= 0)
                width = 1;
            if (height <= 0)
                height = 1;

            // The previous swap chain is released before a new one is created for the same window.
            if (SwapChain != null)
            {
                SwapChain.Dispose();
                SwapChain = null;
            }

            if (hWnd != IntPtr.Zero)
            {
                SwapEffect usedSwapEffect;
                // The swap chain itself is created without multisampling. Multisampled rendering
                // goes to the separate MSAABackBuffer, which is resolved into the final back
                // buffer.
                SwapChain = this.DXDevice.CreateSwapChain(hWnd, width, height, DXDevice.NoMultisamplingSampleDescription, out usedSwapEffect);
                // The swap effect is chosen by DXDevice and returned through the out parameter, so
                // it is recorded here for callers to inspect.
                UsedSwapChainEffect = usedSwapEffect;
            }
        }


        /// <summary>
        /// Initializes back buffers. This is always called after DirectX device was initialized.
        /// </summary>
        /// <param name="width">width of the rendering area</param>
        /// <param name="height">height of the rendering area</param>
        /// <param name="superSamplingCount">supersampling count</param>
        /// <param name="dpiScaleX">DpiScaleX scaling factor</param>
        /// <param name="dpiScaleY">DpiScaleY scaling factor</param>
        /// <exception cref="Elvozo.DirectX.DXEngineException">Cannot call InitializeBuffers before InitializeDevice</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">width or height is not bigger than 0</exception>
        protected virtual void InitializeBuffers(int width, int height, int superSamplingCount, float dpiScaleX = 1, float dpiScaleY = 1)
        {
            // Unlike Resize, which silently ignores non-positive sizes, this public entry logs and
            // throws for them before any buffer is touched.
            if (Device == null)
                throw new DXEngineException("Cannot call InitializeBuffers before InitializeDevice");

            if (width <= 0)
            {
                DXEngineLogger.FatalExceptionWithIdAndMessage(Logger, Id, "DXScene.InitializeBuffers call with width <= 0", new ArgumentOutOfRangeException("width"));
                throw new ArgumentOutOfRangeException("width");
            }

            if (height <= 0)
            {
                DXEngineLogger.FatalExceptionWithIdAndMessage(Logger, Id, "DXScene.InitializeBuffers call with height <= 0", new ArgumentOutOfRangeException("height"));
                throw new ArgumentOutOfRangeException("height");
            }

            InitializeBuffersPrivate(width, height, superSamplingCount, dpiScaleX, dpiScaleY);
        }

        /// <summary>
        /// Resize changes the scene's render target buffer size and also Camera's aspect ratio.
        /// </summary>
        /// <param name="newWidth">new width of the back buffer</param>
        /// <param name="newHeight">new height of the back buffer</param>
        public void Resize(int newWidth, int newHeight)
        {
            // The current DPI scale and supersampling count are kept, so only the pixel size
            // changes.
            this.Resize(newWidth, newHeight, this.DpiScaleX, this.DpiScaleY);
        }

        /// <summary>
        /// Resize changes the scene's render target buffer size and also Camera's aspect ratio.
        /// </summary>
        /// <param name="newWidth">new width of the back buffer</param>
        /// <param name="newHeight">new height of the back buffer</param>
        /// <param name="dpiScaleX">DpiScaleX scaling factor</param>
        /// <param name="dpiScaleY">DpiScaleY scaling factor</param>
        public void Resize(int newWidth, int newHeight, float dpiScaleX, float dpiScaleY)
        {
            this.Resize(newWidth, newHeight, this.SupersamplingCount, dpiScaleX, dpiScaleY);
        }

        /// <summary>
        /// Resize changes the scene's render target buffer size and also Camera's aspect ratio.
        /// </summary>
        /// <param name="newWidth">new width of the back buffer</param>
        /// <param name="newHeight">new height of the back buffer</param>
        /// <param name="superSamplingCount">super-sampling count</param>
        /// <param name="dpiScaleX">DpiScaleX scaling factor</param>
        /// <param name="dpiScaleY">DpiScaleY scaling factor</param>
        public void Resize(int newWidth, int newHeight, int superSamplingCount, float dpiScaleX, float dpiScaleY)
        {
            // Before initialization the requested size is not remembered. A later Initialize call
            // must pass the size itself.
            if (!IsInitialized)
                return;

            // A zero or negative size, for example from a minimized window, leaves the existing
            // buffers and settings untouched.
            if (newWidth <= 0 || newHeight <= 0)
                return;

            // Width and Height read the Viewport. For supersampling count 1 they equal the final
            // back buffer size, so an unchanged size returns early without rebuilding anything.
            if (BackBuffer != null && Width == newWidth && Height == newHeight)
                return; // no changes

            try
            {
                // This is the case after an initialization with zero size and no swap chain:
                // nothing exists to release, so the validating InitializeBuffers builds the first
                // set.
                if (BackBuffer == null && this.RenderingContext.SwapChain == null)
                {
                    InitializeBuffers(newWidth, newHeight, superSamplingCount, dpiScaleX, dpiScaleY);
                }
                else
                {
                    // Before resizing the SwapChain, all objects that access the back buffers need to release them.
                    if (this.RenderingContext.SwapChain != null)
                    {
                        // Unbinding the render targets from the output merger removes the
                        // context's reference to the swap chain buffers. DXGI fails ResizeBuffers
                        // while any reference to those buffers is still held.
                        this.RenderingContext.DeviceContext.OutputMerger.SetTargets((DepthStencilView)null, (RenderTargetView)null);

                        // With neither multisampling nor supersampling the scene renders straight
                        // into the swap chain's buffer. When background threads are also used,
                        // each RenderObjectsRenderingStep clears its background contexts before
                        // the buffers are released.
                        if (_multisampleDescription.Count == 1 && superSamplingCount == 1 && MaxBackgroundThreadsCount > 0)
                        {
                            RenderingSteps.ForEach(step =>
                            {
                                var renderObjectsRenderingStep = step as RenderObjectsRenderingStep;
                                if (renderObjectsRenderingStep != null)
                                    renderObjectsRenderingStep.ClearBackgroundContexts(null);
                            }, false);
                        }

                        // DisposeBackBuffers also releases the BackBuffer obtained from the swap
                        // chain. That must happen before ResizeBuffers below.
                        DisposeBackBuffers();

                        // A buffer count of 0 and Format.Unknown tell DXGI to keep the existing
                        // count and format. The existing swap chain flags are passed back
                        // unchanged.
                        this.RenderingContext.SwapChain.ResizeBuffers(0, newWidth, newHeight, Format.Unknown, this.RenderingContext.SwapChain.Description.Flags);
                    }

                    // Both the swap chain and the offscreen case end here. In the offscreen case
                    // InitializeBuffersPrivate disposes the old textures itself and creates new
                    // ones.
                    InitializeBuffersPrivate(newWidth, newHeight, superSamplingCount, dpiScaleX, dpiScaleY);
                }
            }
            catch (SharpDX.SharpDXException exc)
            {
                // If HandleDeviceRemoved returns, a DeviceRemoved handler marked the event
                // handled. Resize then returns without updating the aspect ratio or raising
                // SizeChanged. Otherwise HandleDeviceRemoved throws.
                if (exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset)
                {
                    HandleDeviceRemoved("Device removed in Resize", exc);
                    return;
                }

                // Any other SharpDX error is logged and not rethrown, and a failure inside the
                // logger is swallowed too. The method then continues to the aspect ratio,
                // IsEnabled and SizeChanged updates below.
                try
                {
                    DXEngineLogger.FatalMessageException(Logger, string.Format("Unhandled SharpDXException (ResultCode: {0}) in Resize: {1}", exc.ResultCode, exc.Message), exc);
                }
                catch
                {
                }
            }

            // The aspect ratio uses the requested pixel size, for example 1920 / 1080 = 1.777.
            if (Camera != null)
                Camera.AspectRatio = (float)newWidth / (float)newHeight;

            // The first positive size after a zero-size initialization turns rendering on. An
            // explicit false set by the caller is kept.
            if (_isEnabled == null)
                _isEnabled = true;

            NotifyChange(ChangeNotifications.SizeChanged);

            OnSizeChanged();
        }

        /// <summary>
        /// CreateAndUseStagingBuffer uses this to rebuild the buffers with the current
        /// supersampling count and DPI scale.
        /// </summary>
        private void ResizeBuffers(int width, int height)
        {
            InitializeBuffersPrivate(width, height, SupersamplingCount, DpiScaleX, DpiScaleY);
        }

        /// <summary>
        /// Builds every back buffer for a size, in this order: validate the DPI values and the
        /// count, compute the supersampled size, dispose the old buffers, then create the final
        /// back buffer (from the swap chain, or as a shared or staging-backed texture). After that
        /// come the MSAA and SSAA targets and the depth stencil view, and each one is registered on
        /// the RenderingContext. Counts other than 1, 4, 16 and 64 throw before anything is
        /// disposed.
        /// </summary>
        private void InitializeBuffersPrivate(int width, int height, int superSamplingCount, float dpiScaleX, float dpiScaleY)
        {
            // A zero or negative scale is rejected before any resource is released. NaN passes
            // this test, because every comparison with NaN is false, and is replaced with 1 below.
            if (dpiScaleX <= 0)
                throw new ArgumentOutOfRangeException("dpiScaleX");

            if (dpiScaleY <= 0)
                throw new ArgumentOutOfRangeException("dpiScaleY");

            switch (superSamplingCount)
            {
                case 1:
                case 4:
                case 16:
                case 64:
                    if (float.IsNaN(dpiScaleX))
                        dpiScaleX = 1;

                    if (float.IsNaN(dpiScaleY))
                        dpiScaleY = 1;

                    // Calculate super sampling buffer dimensions
                    int superSamplingBufferWidth, superSamplingBufferHeight;
                    // superSamplingCount is passed by ref and can come back reduced when the
                    // supersampled size exceeds the texture limit.
                    CalculateSuperSamplingDimensions(this.DXDevice, width, height, ref superSamplingCount, out superSamplingBufferWidth, out superSamplingBufferHeight);

                    // From this point an exception leaves the scene with no back buffers, because
                    // the old ones are already released.
                    DisposeBackBuffers();

                    DXDevice dxDevice = this.DXDevice;

                    if (SwapChain != null)
                    {
                        // Buffer index 0 of the swap chain is the back buffer that gets presented.
                        BackBuffer = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(SwapChain, 0);
                        if (BackBuffer == null)
                            throw dxDevice.CreateAndLogException(Logger, Id, "Cannot create back buffer from SwapChain!", null);

                        BackBufferDescription = BackBuffer.Description;

                        if (dxDevice.IsDebugDevice)
                            BackBuffer.DebugName = "SwapChain-BackBuffer";

                        // No shader resource view can be attached to the swap chain's buffer, so
                        // this request throws. At that point BackBuffer has already been assigned.
                        if (CreateBackBufferShaderResourceView)
                            throw new DXEngineException("Cannot create BackBufferShaderResourceView when using swap chain (DirectXOverlay PresentationType in DXViewportView)");

                        // A swap chain image is presented directly and is never shared with WPF.
                        UseSharedWpfTexture = false;
                    }
                    else
                    {
                        bool useSharedTexture;

                        // An explicit caller setting wins. When the setting is null, sharing is
                        // decided once from the adapter and cached in UseSharedWpfTexture, so
                        // later rebuilds skip the check.
                        if (UseSharedWpfTexture.HasValue)
                        {
                            useSharedTexture = UseSharedWpfTexture.Value;
                        }
                        else
                        {
                            // Shared texture can be used only when the same adapter is used as by WPF (default adapter)
                            useSharedTexture = dxDevice.IsUsingDefaultSystemAdapter();
                            UseSharedWpfTexture = useSharedTexture;

                            // The warning is written at most once per scene, and only for hardware
                            // drivers, because only those can be on a different adapter from WPF.
                            if (!useSharedTexture && dxDevice.Configuration.DriverType == DriverType.Hardware && !_isNonDefaultAdapterWarningShown)
                            {
                                Adapter1[] allSystemAdapters = DXDevice.GetAllSystemAdapters();
                                // The first adapter in the enumeration is treated as the default
                                // one, the adapter WPF uses.
                                Adapter1 defaultAdapter = allSystemAdapters[0];
                                Adapter1 usedAdapter = dxDevice.Configuration.Adapter;

                                if (defaultAdapter != null && usedAdapter != null)
                                    DXEngineLogger.WarnWithId(Logger, Id, string.Format("Elvozo.DXEngine is using a non-default adapter (graphics card). This means that it is using a different adapter as WPF is using (Elvozo.DXEngine: '{0}'; WPF: '{1}'). In this case the rendered image cannot be shared with WPF (rendered image cannot stay in graphics card's memory) but needs to be copied from the graphics card that Elvozo.DXEngine is using to the main CPU memory. Then the image needs to be sent by WPF to the graphics card's memory of the WPF's adapter. This can significantly reduce performance (CompleteRenderTime is high). Consider using a default adapter for Elvozo.DXEngine or set the currently used adapter as the default adapter - on laptop computers with Optimus or similar technology you may try to start the application with another graphics card. If using non-default adapter is intentional, then set the UseSharedWpfTexture on DXScene to false to remove this warning.", usedAdapter.Description.Description, defaultAdapter.Description.Description));
                                else
                                    DXEngineLogger.WarnWithId(Logger, Id, "Elvozo.DXEngine is using a non-default adapter (different graphics card as WPF is using) and therefore cannot share the rendered image with WPF (rendered image stays in GPU memory) but needs to copy rendered image from GPU to the main memory. This can reduce performance. Consider using default adapter for DXEngine or set the currently used adapter as default adapter - on laptop computers with Optimus or similar technology you may try to start the application with dedicated graphics card. If using non-default adapter is intentional, then set the UseSharedWpfTexture on DXScene to false to remove this warning.");

                                _isNonDefaultAdapterWarningShown = true;

                                // The enumerated adapters are disposed only inside this warning
                                // branch, right after their descriptions have been read.
                                foreach (Adapter1 adapter in allSystemAdapters)
                                    adapter.Dispose();
                            }
                        }

                        // The final back buffer never uses multisampling. It is created shared
                        // when WPF can take it directly, and it gets a shader-resource bind flag
                        // only when CreateBackBufferShaderResourceView is set.
                        BackBufferDescription = dxDevice.CreateTexture2DDescription(width, height, DXDevice.NoMultisamplingSampleDescription, createRenderTarget: true, createAsShared: useSharedTexture, createAsCPUReadTexture: false, isShaderResource: CreateBackBufferShaderResourceView, format: DXDevice.StandardBufferFormat);

                        BackBuffer = this.DXDevice.CreateTexture2D(BackBufferDescription);
                        
                        if (this.DXDevice.IsDebugDevice)
                            BackBuffer.DebugName = "BackBuffer";

                        if (CreateBackBufferShaderResourceView)
                        {
                            BackBufferShaderResourceView = new ShaderResourceView(dxDevice.Device, BackBuffer);

                            if (this.DXDevice.IsDebugDevice)
                                BackBufferShaderResourceView.DebugName = "BackBufferShaderResourceView";
                        }


                        // A texture that is not shared has to be copied to CPU memory. The staging
                        // texture has the same size as the back buffer and is CPU-readable, with
                        // no render-target binding.
                        if (!useSharedTexture)
                        {
                            StagingBackBufferDescription = dxDevice.CreateTexture2DDescription(width, height, DXDevice.NoMultisamplingSampleDescription, createRenderTarget: false, createAsShared: false, createAsCPUReadTexture: true);

                            StagingBackBuffer = dxDevice.CreateTexture2D(StagingBackBufferDescription);

                            if (dxDevice.IsDebugDevice)
                                StagingBackBuffer.DebugName = "StagingBackBuffer";
                        }
                    }

                    if (BackBuffer == null)
                        throw new DXEngineException("BackBuffer not created");

                    // The view is created for both the swap chain and the texture back buffer,
                    // since both paths end with a BackBuffer.
                    BackBufferRenderTargetView = new RenderTargetView(Device, BackBuffer);

                    if (dxDevice.IsDebugDevice)
                        BackBufferRenderTargetView.DebugName = "BackBufferRenderTargetView";

                    // Multisampled and supersampled buffers:
                    BackBufferSet backBuffers = CreateBackBuffers(superSamplingBufferWidth, superSamplingBufferHeight, _multisampleDescription, superSamplingCount, null);

                    MSAABackBufferDescription        = backBuffers.msaaBufferDescription;
                    MSAABackBuffer                   = backBuffers.msaaBuffer;
                    MSAABackBufferRenderTargetView   = backBuffers.msaaRenderTargetView;
                    SSAABackBufferDescription        = backBuffers.ssaaBufferDescription;
                    SSAABackBuffer                   = backBuffers.ssaaBuffer;
                    SSAABackBufferRenderTargetView   = backBuffers.ssaaRenderTargetView;
                    SSAABackBufferShaderResourceView = backBuffers.ssaaShaderResourceView;

                    // When supersampling is off, all three SSAA arguments are null. This clears
                    // whatever an earlier build registered.
                    this.RenderingContext.SetSupersamplingBackBuffers(backBuffers.ssaaBuffer, backBuffers.ssaaShaderResourceView, backBuffers.ssaaRenderTargetView);

                    // The depth stencil buffer must have the same size and SampleDescription as the render target
                    EnsureDepthStencilViewSize(superSamplingBufferWidth, superSamplingBufferHeight);

                    // A new delegate for the same method and target compares equal to the one
                    // registered earlier, so unregistering with a fresh instance removes the
                    // earlier mapping.
                    if (StagingBackBuffer != null)
                        this.RenderingContext.RegisterBackBufferMapping(StagingBackBuffer, StagingBackBufferDescription, new BackBufferReadyEventHandler(OnBackBufferReady));
                    else
                        this.RenderingContext.UnregisterBackBufferMapping(new BackBufferReadyEventHandler(OnBackBufferReady));

                    // The final target is set after the intermediate buffers, once every buffer
                    // for this size exists.
                    this.RenderingContext.SetFinalBackBuffer(BackBuffer, BackBufferDescription, BackBufferRenderTargetView);

                    // The viewport uses the supersampled size. For example, 800x600 with count 16
                    // (factor 4) gives 3200x2400, and Width and Height then report those values.
                    Viewport = new ViewportF(0, 0, superSamplingBufferWidth, superSamplingBufferHeight);

                    // The used (possibly reduced) supersampling count and the DPI values are stored
                    // only after the buffers succeed, so a failed resize keeps the old values.
                    SupersamplingCount = superSamplingCount;
                    DpiScaleX = dpiScaleX;
                    DpiScaleY = dpiScaleY;

                    break;

                default:
                    throw new ArgumentOutOfRangeException("supersamplingCount", "supersamplingCount value can only be 1, 4, 16 or 64.");
            }
        }

        /// <summary>
        /// Creates only the intermediate targets that are needed, both at the supersampled size: an
        /// MSAA texture with its view when the sample count is above 1, and an SSAA texture with a
        /// render target and shader resource view when supersampling is above 1. Both, one or
        /// neither may exist, and missing ones stay null in the returned set.
        /// </summary>
        private BackBufferSet CreateBackBuffers(int width, int height, SampleDescription usedMultisampleDescription, int supersamplingCount, DisposeList disposableObjects = null)
        {
            var backBuffers = new BackBufferSet();
            DXDevice dxDevice = this.DXDevice;

            if (usedMultisampleDescription.Count > 1)
            {
                // The MSAA texture has the same size as the SSAA one, so when both exist the
                // multisampled image is resolved into the supersampled texture and not into the
                // final buffer.
                backBuffers.msaaBufferDescription = dxDevice.CreateTexture2DDescription(width, height, usedMultisampleDescription, createRenderTarget: true, createAsShared: false, createAsCPUReadTexture: false);
                backBuffers.msaaBuffer            = dxDevice.CreateTexture2D(backBuffers.msaaBufferDescription);
                backBuffers.msaaRenderTargetView  = new RenderTargetView(dxDevice.Device, backBuffers.msaaBuffer);

                if (dxDevice.IsDebugDevice)
                {
                    backBuffers.msaaBuffer.DebugName = "MSAABackBuffer";
                    backBuffers.msaaRenderTargetView.DebugName = "MSAABackBufferRenderTargetView";
                }

                // When a DisposeList is given, as for custom rendering contexts, the caller owns
                // these objects and disposes them through that list.
                if (disposableObjects != null)
                {
                    disposableObjects.Add(backBuffers.msaaRenderTargetView);
                    disposableObjects.Add(backBuffers.msaaBuffer);
                }
            }


            if (supersamplingCount > 1)
            {
                // The SSAA texture itself has no multisampling. It gets a shader resource view so
                // that a later step can sample it when it down-samples into the final back buffer.
                backBuffers.ssaaBufferDescription = dxDevice.CreateTexture2DDescription(width, height, DXDevice.NoMultisamplingSampleDescription, createRenderTarget: true, createAsShared: true, createAsCPUReadTexture: false);

                backBuffers.ssaaBuffer = dxDevice.CreateTexture2D(backBuffers.ssaaBufferDescription);
                backBuffers.ssaaRenderTargetView = new RenderTargetView(dxDevice.Device, backBuffers.ssaaBuffer);
                backBuffers.ssaaShaderResourceView = new ShaderResourceView(dxDevice.Device, backBuffers.ssaaBuffer);

                if (dxDevice.IsDebugDevice)
                {
                    backBuffers.ssaaBuffer.DebugName = "SSAABackBuffer";
                    backBuffers.ssaaRenderTargetView.DebugName = "SSAABackBufferRenderTargetView";
                    backBuffers.ssaaShaderResourceView.DebugName = "SSAABackBufferShaderResourceView";
                }


                if (disposableObjects != null)
                {
                    disposableObjects.Add(backBuffers.ssaaShaderResourceView);
                    disposableObjects.Add(backBuffers.ssaaRenderTargetView);
                    disposableObjects.Add(backBuffers.ssaaBuffer);
                }
            }

            return backBuffers;
        }


        /// <summary>
        /// Each side is scaled by the square root of the count. For example, count 4 gives factor
        /// 2, so 1920x1080 becomes 3840x2160. If either side exceeds the texture limit, the factor
        /// is halved repeatedly. With a 16384 limit, count 64 at 2560x1440 (factor 8, 20480x11520)
        /// drops to factor 4 (10240x5760) and count 16, which is written back through the ref
        /// parameter.
        /// </summary>
        private void CalculateSuperSamplingDimensions(DXDevice dxDevice, int originalWidth, int originalHeight, ref int superSamplingCount, out int superSamplingBufferWidth, out int superSamplingBufferHeight)
        {
            if (superSamplingCount == 1)
            {
                superSamplingBufferWidth  = originalWidth;
                superSamplingBufferHeight = originalHeight;
                return;
            }

            var superSamplingFactor = (float)Math.Sqrt(superSamplingCount);

            superSamplingBufferWidth  = (int)(superSamplingFactor * originalWidth);
            superSamplingBufferHeight = (int)(superSamplingFactor * originalHeight);


            int maxTextureDimensionValue = dxDevice.DeviceCapabilities.FeatureLevel >= FeatureLevel.Level_11_0 ? DXDevice.MaxTextureDimension : 8192; // 16384 for FL11 and 8192 for FL10
            // Counts of 1, 4, 16 and 64 give factors 1, 2, 4 and 8, so halving gives exact
            // factors. The loop also stops at factor 1 even when the plain size is still above the
            // limit.
            while (superSamplingFactor > 1 && (superSamplingBufferWidth > maxTextureDimensionValue || superSamplingBufferHeight > maxTextureDimensionValue))
            {
                DXEngineLogger.WarnFormat(Logger, "Reducing supersampling factor from {0} to {1} because MaxTextureDimension was exceeded: {2} x {3}",  superSamplingFactor, superSamplingFactor / 2.0f, superSamplingBufferWidth, superSamplingBufferHeight);

                superSamplingFactor /= 2.0f;
                if (superSamplingFactor < 1)
                    superSamplingFactor = 1;

                superSamplingBufferWidth  = (int)(superSamplingFactor * originalWidth);
                superSamplingBufferHeight = (int)(superSamplingFactor * originalHeight);

                // The reduced count is recomputed from the factor. For example, factor 2 gives
                // count 4.
                superSamplingCount = (int)(superSamplingFactor * superSamplingFactor);
            }
        }


        /// <summary>
        /// Zero sizes tell EnsureDepthStencilViewSize to take the size from the existing buffers.
        /// </summary>
        internal bool EnsureDepthStencilView()
        {
            return EnsureDepthStencilViewSize(0, 0);
        }

        /// <summary>
        /// Creates the depth stencil view only when none exists, or when the requested format
        /// differs from the one it was made with. It returns true only when a new view was created.
        /// An existing view with the same format is kept whatever size is passed, which is why
        /// InitializeBuffersPrivate disposes the old view first through DisposeBackBuffers.
        /// </summary>
        internal bool EnsureDepthStencilViewSize(int width, int height)
        {
            if (_usedDepthStencilBufferFormat != DepthStencilBufferFormat && DepthStencilView != null)
            {
                DepthStencilView.Dispose();
                DepthStencilView = null;
            }

            if (DepthStencilView == null)
            {
                // Without an explicit size the view follows the largest render target: the SSAA
                // texture first, then the final back buffer, then the viewport.
                if (width == 0 && height == 0)
                {
                    if (SSAABackBuffer != null)
                    {
                        // super sampling is used => create larger DepthStencilView
                        width = SSAABackBufferDescription.Width;
                        height = SSAABackBufferDescription.Height;
                    }
                    else if (BackBuffer != null)
                    {
                        width = BackBufferDescription.Width;
                        height = BackBufferDescription.Height;
                    }
                    else
                    {
                        width = (int)Viewport.Width;
                        height = (int)Viewport.Height;
                    }

                    // Before any buffer or viewport exists the size is unknown, so nothing is
                    // created and false is returned.
                    if (width == 0 && height == 0)
                        return false; // Cannot create render targets now (we don't know the dimensions)
                }

                SharpDX.DXGI.Format usedFormat = DepthStencilBufferFormat;

                // Using _multisampleDescription makes the depth buffer's sample count match the
                // MSAA render target it is bound with.
                DepthStencilView = this.DXDevice.CreateDepthStencilView(width, height, _multisampleDescription, usedFormat, "DepthStencilBuffer");

                // The format is remembered so that a later change of DepthStencilBufferFormat
                // triggers recreation.
                _usedDepthStencilBufferFormat = usedFormat;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adapts the event-handler signature that RenderingContext expects to the protected
        /// OnBackBufferReady, which raises BackBufferReady.
        /// </summary>
        private void OnBackBufferReady(object sender, BackBufferReadyEventArgs args)
        {
            OnBackBufferReady(args);
        }

        /// <summary>
        /// Use this method to create a CPU readable StagingBackBuffer and use it to get the rendered image.
        /// </summary>
        /// <exception cref="Elvozo.DirectX.DXEngineException">
        /// Cannot create StagingBuffer without created BackBuffer
        /// </exception>
        public void CreateAndUseStagingBuffer()
        {
            // A staging copy needs an existing back buffer to copy from.
            if (BackBuffer == null)
                throw new DXEngineException("Cannot create StagingBuffer without created BackBuffer");

            // When the back buffer has a shader-resource binding, this call does not add a staging
            // texture to it. Sharing is turned off and the buffers are rebuilt, and
            // InitializeBuffersPrivate then creates the staging texture on its non-shared path.
            if ((BackBufferDescription.BindFlags & BindFlags.ShaderResource) != 0)
            {
                UseSharedWpfTexture = false;

                // Recreate the buffers so that StagingBackBuffer will be created; Width and Height are already multiplied by SupersamplingFactor
                ResizeBuffers((int)(Width / SupersamplingFactor), (int)(Height / SupersamplingFactor));
                // ResizeBuffers just above gets the size divided by the supersampling factor, for
                // example Width 1600 with factor 2 gives 800, so the rebuilt viewport comes out at
                // 1600 again.
                return;
            }

            // An existing staging texture is unregistered and released before it is replaced.
            if (StagingBackBuffer != null)
            {
                if (RenderingContext != null)
                    RenderingContext.UnregisterBackBufferMapping(new BackBufferReadyEventHandler(OnBackBufferReady));

                StagingBackBuffer.Dispose();
            }


            // The copy matches the final back buffer's size, without multisampling and with CPU
            // read access.
            StagingBackBufferDescription = this.DXDevice.CreateTexture2DDescription(BackBufferDescription.Width, BackBufferDescription.Height, DXDevice.NoMultisamplingSampleDescription, createRenderTarget: false, createAsShared: false, createAsCPUReadTexture: true);

            StagingBackBuffer = this.DXDevice.CreateTexture2D(StagingBackBufferDescription);

            if (StagingBackBuffer != null && DXDevice.IsDebugDevice)
                StagingBackBuffer.DebugName = "StagingTextureBuffer";


            RenderingContext.RegisterBackBufferMapping(StagingBackBuffer, this.StagingBackBufferDescription, new BackBufferReadyEventHandler(OnBackBufferReady));

            // The scene now reads its image back through the staging copy, so it is marked as not
            // sharing its texture with WPF.
            UseSharedWpfTexture = false;
        }

        /// <summary>
        /// Handles device removal: logs the reason, raises the DeviceRemoved event and throws DXEngineException if the event was not handled.
        /// </summary>
        public void HandleDeviceRemoved(string message, SharpDX.SharpDXException sharpDxException)
        {
            // Only DeviceRemoved and DeviceReset are accepted. Any other result code is a misuse
            // and throws at once.
            if (sharpDxException.ResultCode != SharpDX.DXGI.ResultCode.DeviceRemoved && sharpDxException.ResultCode != SharpDX.DXGI.ResultCode.DeviceReset)
                throw new DXEngineException("DXScene.HandleDeviceRemoved called but exception result code is not DeviceRemoved or DeviceReset");

            SharpDX.Result deviceRemovedReason;
            SharpDX.ResultDescriptor resultDiscriptor;
            string reasonMessage;

            // This method either returns, because a DeviceRemoved handler set IsHandled, or throws
            // a DXEngineException that wraps the original SharpDX exception. An exception raised
            // while building the message or inside a handler replaces the message but still ends
            // in that throw.
            try
            {
                if (DXDevice != null)
                {
                    // The removed device reports why it was removed. ResultDescriptor.Find maps
                    // that code to a known description when one exists.
                    deviceRemovedReason = this.DXDevice.Device.DeviceRemovedReason;
                    resultDiscriptor = SharpDX.ResultDescriptor.Find(deviceRemovedReason);

                    // A hint is appended depending on whether the device is remote.
                    if (this.DXDevice.IsRemoteDevice)
                        message += " The most probable reason for the error is that the remote device was removed from the system.";
                    else
                        message += " The most probable reason for this error is that the graphics driver was updated while the application was running.";

                    reasonMessage = message + " DeviceRemovedReason: ";
                    // Without a known descriptor, the raw result and its integer value are written
                    // instead.
                    if (resultDiscriptor != null)
                        reasonMessage += resultDiscriptor.ToString();
                    else
                        reasonMessage += string.Format("{0} ({1})", deviceRemovedReason, (int)deviceRemovedReason);
                }
                else
                {
                    resultDiscriptor = null;
                    reasonMessage = message;
                }

                DXEngineLogger.ErrorException(Logger, reasonMessage, sharpDxException);

                // Handlers receive the message without the reason suffix, together with the
                // descriptor. Setting IsHandled on the args stops the final throw.
                if (DeviceRemoved != null)
                {
                    var deviceRemovedEventArgs = new Elvozo.DirectX.Common.DeviceRemovedEventArgs(message, sharpDxException, resultDiscriptor);

                    DeviceRemoved(this, deviceRemovedEventArgs);

                    if (deviceRemovedEventArgs.IsHandled)
                        return;
                }
            }
            catch (System.Exception e)
            {
                // The failure becomes the message of the exception thrown below, with the original
                // SharpDX exception as its inner exception.
                reasonMessage = "Exception in HandleDeviceRemoved: " + e.Message;
            }

            throw new DXEngineException(reasonMessage, sharpDxException);
        }

        /// <summary>
        /// Initializes virtual reality rendering with the specified VirtualRealityProvider. Pass null to stop virtual reality rendering.
        /// </summary>
        /// <param name="virtualRealityProvider">VirtualRealityProviderBase or null</param>
        public void InitializeVirtualRealityRendering(VirtualRealityProviderBase virtualRealityProvider)
        {
            // Passing the current provider again does nothing. Any other value first detaches and
            // disposes the current provider.
            if (VirtualRealityProvider == virtualRealityProvider)
                return;

            if (VirtualRealityProvider != null)
            {
                if (this.RenderingContext != null)
                    this.RenderingContext.VirtualRealityContext = null;

                VirtualRealityProvider.Dispose();
                VirtualRealityProvider = null;
            }

            // The change is flagged even when the provider is only removed, so the next frame is
            // rendered without VR.
            NotifyChange(ChangeNotifications.VirtualRealitySettingsChanged);

            if (virtualRealityProvider == null)
                return;

            // Resources are initialized before the property is set, so an exception here leaves
            // VirtualRealityProvider null, since the old provider is already disposed.
            virtualRealityProvider.InitializeResources(this);
            VirtualRealityProvider = virtualRealityProvider;

            // A context is created only when a RenderingContext exists. Otherwise
            // InitializeScenePrivate creates it once the scene is initialized.
            if (this.RenderingContext != null)
                this.RenderingContext.VirtualRealityContext = virtualRealityProvider.CreateVirtualRealityContext(this.RenderingContext);
        }

        /// <summary>
        /// Initializes shadow rendering with the specified ShadowRenderingProvider. Multiple providers can be added.
        /// </summary>
        /// <param name="shadowRenderingProvider">ShadowRenderingProviderBase or null</param>
        public void InitializeShadowRendering(ShadowRenderingProviderBase shadowRenderingProvider)
        {
            // A child scene without its own RenderingSteps renders with the master's steps, so
            // shadow rendering has to be set up on the master.
            if (MasterDXScene != null && RenderingSteps == null)
                throw new DXEngineException("Cannot initialize shadow rendering on a child DXViewportView when rendering steps from master DXViewportView are used. Initialize shadow rendering on master DXViewportView or create child DXViewportView by setting the useMasterRenderingSteps constructor parameter to false.");

            NotifyChange(ChangeNotifications.ShadowRenderingSettingsChanged);

            // With null, a provider is disposed and removed only when exactly one is registered.
            // With two or more, nothing is removed, and RemoveShadowRenderingProvider removes a
            // specific one.
            if (shadowRenderingProvider == null)
            {
                if (_shadowRenderingProviders != null && _shadowRenderingProviders.Count == 1)
                {
                    _shadowRenderingProviders[0].Dispose();
                    _shadowRenderingProviders.Clear();
                    ShadowRenderingProvider = null;
                }

                return;
            }

            // The list is created on first use. A provider that is already registered is ignored,
            // although the change notification above has already been raised.
            if (_shadowRenderingProviders == null)
                _shadowRenderingProviders = new System.Collections.Generic.List<ShadowRenderingProviderBase>();
            else if (_shadowRenderingProviders.Contains(shadowRenderingProvider))
                return;

            // Resources are initialized before the provider is added, so a failing provider is not
            // left in the list.
            shadowRenderingProvider.InitializeResources(this);
            _shadowRenderingProviders.Add(shadowRenderingProvider);

            // The obsolete ShadowRenderingProvider property always reports the first provider that
            // was added.
            if (_shadowRenderingProviders.Count == 1)
                ShadowRenderingProvider = shadowRenderingProvider;
        }

        /// <summary>
        /// Removes the specified ShadowRenderingProvider and returns true if it was removed.
        /// </summary>
        /// <param name="shadowRenderingProvider">ShadowRenderingProviderBase</param>
        /// <returns>true if removed</returns>
        public bool RemoveShadowRenderingProvider(ShadowRenderingProviderBase shadowRenderingProvider)
        {
            // The provider is disabled and removed but not disposed, so the caller keeps ownership
            // of it.
            if (_shadowRenderingProviders == null || shadowRenderingProvider == null || !_shadowRenderingProviders.Contains(shadowRenderingProvider))
                return false;

            shadowRenderingProvider.IsEnabled = false;
            return _shadowRenderingProviders.Remove(shadowRenderingProvider);
        }

        /// <summary>
        /// Returns an array of initialized shadow rendering providers or null if none is initialized.
        /// </summary>
        /// <returns>array of ShadowRenderingProviderBase or null</returns>
        public ShadowRenderingProviderBase[] GetShadowRenderingProviders()
        {
            // An empty list gives null, not an empty array. Otherwise the result is a copy, so
            // changing it does not affect the registered providers.
            if (_shadowRenderingProviders == null || _shadowRenderingProviders.Count == 0)
                return null;

            return _shadowRenderingProviders.ToArray();
        }

        /// <summary>
        /// Before initialization, changes are ignored because InitializePostProcesses sets up every
        /// item at that point. Remove and Reset only set the PostProcessChanged flag, and
        /// UpdateStateInfoBeforeRender uses that flag to enable or disable the post-processing
        /// group.
        /// </summary>
        private void PostProcesses_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!IsInitialized)
                return;

            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                // OfType skips items that are not PostProcessBase. The IsInitialized check keeps a
                // post process from being initialized twice, for example when it is re-added.
                foreach (PostProcessBase postProcess in e.NewItems.OfType<PostProcessBase>())
                {
                    if (!postProcess.IsInitialized)
                        postProcess.InitializeResources(this.DXDevice);
                }
            }

            NotifyChange(ChangeNotifications.PostProcessChanged);
        }

        /// <summary>
        /// Sets the action that is called when rendering is complete; background threads can wait until the scene is rendered. Pass null to stop waiting.
        /// </summary>
        /// <param name="renderingCompleteAction">Action or null</param>
        public void SetupWaitingInBackgroundUntilRendered(Action renderingCompleteAction)
        {
            // Null disposes the controller and stops background waiting. Any other action reuses
            // the existing controller or lazily creates one, and sets the action as pending.
            if (renderingCompleteAction == null)
            {
                if (waitUntilRendered != null)
                {
                    waitUntilRendered.Dispose();
                    waitUntilRendered = null;
                }
            }
            else
            {
                if (waitUntilRendered == null)
                    waitUntilRendered = new WaitUntilRenderedController();

                waitUntilRendered.SetPendingAction(renderingCompleteAction);
            }
        }

        /// <summary>
        /// Returns true when called on the thread that created this DXScene.
        /// </summary>
        /// <returns>true when called on the main rendering thread</returns>
        public bool IsOnMainRenderThread()
        {
            // The thread is captured in InitializeDXScene, so it is the thread that ran the
            // constructor. RenderSingleScene and Update throw on any other thread.
            return System.Threading.Thread.CurrentThread == _mainRenderThread;
        }

        private void InitializePostProcesses()
        {
            foreach (PostProcessBase postProcess in PostProcesses)
                postProcess.InitializeResources(this.DXDevice);
        }

        /// <summary>
        /// Creates (if needed) the default rendering steps and adds them to the RenderingSteps.
        /// </summary>
        public void CreateDefaultRenderingSteps()
        {
            // The step objects are created only on the first call. Later calls reuse them and
            // reset the list to the default order: Initialize, PrepareRenderTargets,
            // RenderObjects, ResolveBackBuffer, the post-processing group, Complete. The sprites
            // step is not added here; CreateSpriteBatch inserts it before Complete when the first
            // batch is created.
            if (DefaultInitializeRenderingStep == null)
            {
                DefaultInitializeRenderingStep = new InitializeRenderingStep("Initialize", "InitializeRendering is the first rendering step. It sets up the RenderingContext with current RenderTargets, resets statistics, etc.");
                DefaultPrepareRenderTargetsRenderingStep = new PrepareRenderTargetsRenderingStep("PrepareRenderTargets", "PrepareRenderTargets sets rendering targets and clears them and sets Viewport.");
                DefaultRenderObjectsRenderingStep = new RenderObjectsRenderingStep("StandardRenderObjects", "Default RenderObjects renders the objects with their default effect and material.");
                DefaultResolveBackBufferRenderingStep = new ResolveBackBufferRenderingStep("StandardResolveBackBuffer", "Resolve multi-sampled back buffer (MSAABackBuffer) and down-samples the super-sampled back buffer (SSAABackBuffer) into the final back buffer.");
                DefaultRenderSpritesRenderingStep = new RenderSpritesRenderingStep("RenderSprites", "RenderSprites rendering step renders the sprites defined in its SpriteBatches list.");
                DefaultCompleteRenderingStep = new CompleteRenderingStep("Complete", "CompleteRendering is the last rendering step. It Presents SwapChain (if used) or prepares the output buffer that can be send to WPF or CPU memory.");
                // The group is created with RenderingSteps as its parent list, and its own
                // children are filled below.
                DefaultRenderPostProcessingRenderingStepsGroup = new RenderingStepsGroup("RenderPostProcessingGroup", RenderingSteps, "Groups PreparePostProcessing and RenderPostProcessing rendering steps");
                DefaultRenderPostProcessingRenderingStep = new RenderPostProcessingRenderingStep("RenderPostProcessing", PostProcesses, "RenderPostProcessing renders the post processing effects");
                // The prepare step holds a reference to the render step it prepares buffers for,
                // so both are created together.
                DefaultPreparePostProcessingRenderingStep = new PreparePostProcessingRenderingStep(DefaultRenderPostProcessingRenderingStep, "PreparePostProcessing", "PreparePostProcessing prepares the buffers for post-processing.");
            }

            // The group's children are reset so that PreparePostProcessing always runs before
            // RenderPostProcessing.
            DefaultRenderPostProcessingRenderingStepsGroup.Children.Clear();
            DefaultRenderPostProcessingRenderingStepsGroup.Children.Add(new RenderingStepBase[] { DefaultPreparePostProcessingRenderingStep, DefaultRenderPostProcessingRenderingStep });

            // Clearing removes any custom steps a caller added, not only the default ones.
            RenderingSteps.Clear();
            RenderingSteps.Add(DefaultInitializeRenderingStep);
            RenderingSteps.Add(DefaultPrepareRenderTargetsRenderingStep);
            RenderingSteps.Add(DefaultRenderObjectsRenderingStep);
            RenderingSteps.Add(DefaultResolveBackBufferRenderingStep);
            RenderingSteps.Add(DefaultRenderPostProcessingRenderingStepsGroup);
            RenderingSteps.Add(DefaultCompleteRenderingStep);

            // With no post processes the group is skipped. UpdateStateInfoBeforeRender
            // re-evaluates this on PostProcessChanged or on a forced update.
            if (PostProcesses.Count == 0)
                DefaultRenderPostProcessingRenderingStepsGroup.IsEnabled = false;
        }

        /// <summary>
        /// Only the top-level list is walked through NextRenderingStep. Flow-control steps nested
        /// inside a RenderingStepsGroup are not notified by this loop.
        /// </summary>
        private void RenderingSteps_RenderingStepsListChanged(object sender, EventArgs e)
        {
            for (RenderingStepBase renderingStep = RenderingSteps.FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
            {
                var renderingStepsFlowControl = renderingStep as RenderingStepsFlowControl;
                if (renderingStepsFlowControl != null)
                    renderingStepsFlowControl.OnRenderingStepsListChanged();
            }
        }

        /// <summary>
        /// Disposes the DXScene and all its resources.
        /// </summary>
        /// <param name="disposing">true when called from Dispose method</param>
        protected override void Dispose(bool disposing)
        {
            // A second Dispose call returns here, so the teardown and the device unregistering in
            // the finally block run once.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    // Passing null disposes the VR provider and detaches its context through the
                    // normal path.
                    InitializeVirtualRealityRendering(null);

                    // The Camera setter clears the camera's ParentDXScene and removes the
                    // CameraChanged handler.
                    Camera = null;

                    if (BackgroundThreadsManager != null)
                    {
                        BackgroundThreadsManager.Dispose();
                        BackgroundThreadsManager = null;
                    }

                    if (waitUntilRendered != null)
                    {
                        waitUntilRendered.Dispose();
                        waitUntilRendered = null;
                    }

                    // _sharedLights is a static field shared by all DXScene instances. Its
                    // disposable lights are disposed here and the field is cleared.
                    if (_sharedLights != null)
                    {
                        foreach (IDisposable disposableLight in _sharedLights.OfType<IDisposable>())
                            disposableLight.Dispose();

                        _sharedLights = null;
                    }

                    // Disposable lights are disposed but the Lights list itself is kept.
                    if (this.Lights != null)
                    {
                        foreach (IDisposable disposableLight in this.Lights.OfType<IDisposable>())
                            disposableLight.Dispose();
                    }

                    // The field is used directly and not the RootNode setter, so no change
                    // notification is raised and no detach logic runs.
                    if (_rootNode != null)
                    {
                        _rootNode.Dispose();
                        _rootNode = null;
                    }

                    // Nodes registered through RegisterSceneNode that were not yet disposed by
                    // RemoveAllDisposableSceneNodes are disposed here.
                    if (_disposableSceneNodes != null)
                    {
                        foreach (SceneNode sceneNode in _disposableSceneNodes)
                            sceneNode.Dispose();

                        _disposableSceneNodes = null;
                    }

                    if (_shadowRenderingProviders != null)
                    {
                        for (int i = 0; i < _shadowRenderingProviders.Count; i++)
                            _shadowRenderingProviders[i].Dispose();

                        _shadowRenderingProviders = null;
                    }

                    ShadowRenderingProvider = null;

                    if (PostProcesses != null)
                    {
                        foreach (PostProcessBase postProcess in PostProcesses)
                            postProcess.Dispose();
                    }

                    // A child scene receives the master's queues in RenderScene(childDXScene), so
                    // only a scene without a master disposes them.
                    if (RenderingQueues != null && MasterDXScene == null)
                    {
                        foreach (RenderingQueue renderingQueue in RenderingQueues)
                            renderingQueue.Dispose();

                        _renderingQueues = null;
                    }

                    // The default sprites step is added to the list only after a sprite batch is
                    // created, so it is disposed separately when it was not in the list.
                    if (RenderingSteps != null)
                    {
                        foreach (RenderingStepBase renderingStep in RenderingSteps)
                            renderingStep.Dispose();

                        if (DefaultRenderSpritesRenderingStep != null && !DefaultRenderSpritesRenderingStep.IsDisposed)
                            DefaultRenderSpritesRenderingStep.Dispose();

                        RenderingSteps = null;
                    }

                    // Back buffers are released before the swap chain they can come from.
                    DisposeBackBuffers();

                    if (SwapChain != null)
                        SwapChain.Dispose();

                    DisposeTrial();

                    if (this.RenderingContext != null)
                    {
                        this.RenderingContext.Dispose();
                        this.RenderingContext = null;
                    }

                    MasterDXScene = null;

                    // The IsEnabled setter with false only stores the value and raises no
                    // notification.
                    IsEnabled = false;
                    IsInitialized = false;
                }
            }
            finally
            {
                // The finally block runs even when a step above throws, so the scene is always
                // unregistered from its DXDevice and its references are cleared.
                base.Dispose(disposing);

                this.DXDevice.UnregisterScene(this);
                this.DXDevice = null;

                Device = null;
            }
        }

        /// <summary>
        /// Disposes all back buffers, render target views and the depth stencil view.
        /// </summary>
        public void DisposeBackBuffers()
        {
            // Views are released before the textures they reference. Each member is null-checked
            // and set to null, so a second call finds nothing left to release.
            if (MSAABackBufferRenderTargetView != null)
            {
                MSAABackBufferRenderTargetView.Dispose();
                MSAABackBufferRenderTargetView = null;
            }

            if (SSAABackBufferRenderTargetView != null)
            {
                SSAABackBufferRenderTargetView.Dispose();
                SSAABackBufferRenderTargetView = null;
            }

            if (SSAABackBufferShaderResourceView != null)
            {
                SSAABackBufferShaderResourceView.Dispose();
                SSAABackBufferShaderResourceView = null;
            }

            if (BackBufferRenderTargetView != null)
            {
                BackBufferRenderTargetView.Dispose();
                BackBufferRenderTargetView = null;
            }

            if (DepthStencilView != null)
            {
                DepthStencilView.Dispose();
                DepthStencilView = null;
            }

            // The staging texture is skipped when it is the same object as BackBuffer. Its mapping
            // is unregistered from the context before it is disposed.
            if (StagingBackBuffer != null && StagingBackBuffer != BackBuffer)
            {
                if (this.RenderingContext != null)
                    this.RenderingContext.UnregisterBackBufferMapping(new BackBufferReadyEventHandler(OnBackBufferReady));

                StagingBackBuffer.Dispose();
                StagingBackBuffer = null;
            }

            if (MSAABackBuffer != null)
            {
                MSAABackBuffer.Dispose();
                MSAABackBuffer = null;
            }

            if (SSAABackBuffer != null)
            {
                SSAABackBuffer.Dispose();
                SSAABackBuffer = null;
            }

            if (BackBufferShaderResourceView != null)
            {
                BackBufferShaderResourceView.Dispose();
                BackBufferShaderResourceView = null;
            }

            if (BackBuffer != null)
            {
                BackBuffer.Dispose();
                BackBuffer = null;
            }

            // The descriptions are reset so that no size of a released texture stays behind.
            BackBufferDescription = default(Texture2DDescription);
            MSAABackBufferDescription = default(Texture2DDescription);
            SSAABackBufferDescription = default(Texture2DDescription);
            StagingBackBufferDescription = default(Texture2DDescription);
        }

        #endregion
    }
}
