using System.Collections.Generic;
using System.Collections.ObjectModel;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.PostProcessing;
using Elvozo.DirectX.Threading;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX
{
    public partial class DXScene
    {
        #region Public and internal properties

        /// <summary>
        /// MasterDXScene is set when this DXScene is a child DXScene that is rendered with the master DXScene.
        /// </summary>
        public DXScene MasterDXScene { get; private set; }

        /// <summary>
        /// <see cref="IsCurrentlyWaitingUntilRendered"/> returns true when background threads are waiting until rendering is completed.
        /// </summary>
        public bool IsCurrentlyWaitingUntilRendered { get { return waitUntilRendered != null && waitUntilRendered.IsWaitingForFrame; } }

        /// <summary>
        /// <see cref="IsWaitingUntilRenderedEnabled"/> returns true when background threads are allowed to wait until rendering is completed.
        /// </summary>
        public bool IsWaitingUntilRenderedEnabled { get { return waitUntilRendered != null && waitUntilRendered.IsWaitingEnabled; } }

        /// <summary>
        /// <see cref="BackgroundWaitingUntilRenderedThresholdTimeMs"/> defines the threshold time (in milliseconds) that is used when waiting for background threads until rendering is completed.
        /// Default value is 3.
        /// </summary>
        public double BackgroundWaitingUntilRenderedThresholdTimeMs { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether hardware accelerated 3D lines are used.
        /// </summary>
        public bool HardwareAccelerate3DLines
        {
            // The setter raises the event only on a real change, so listeners are not notified
            // when the same value is assigned again.
            get => _hardwareAccelerate3DLines;
            set
            {
                if (_hardwareAccelerate3DLines == value)
                    return;

                _hardwareAccelerate3DLines = value;
                OnHardwareAccelerate3DLineSettingsChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether hardware rendered 3D lines are rendered with line caps.
        /// </summary>
        public bool HardwareAccelerate3DLineCaps
        {
            get => _hardwareAccelerate3DLineCaps;
            set
            {
                if (_hardwareAccelerate3DLineCaps == value)
                    return;

                _hardwareAccelerate3DLineCaps = value;
                OnHardwareAccelerate3DLineSettingsChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether connected lines are rendered as separate lines.
        /// </summary>
        public bool RenderConnectedLinesAsDisconnected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether multiple poly-lines are rendered with one draw call.
        /// Default is true.
        /// </summary>
        public bool RenderMultiPolyLinesWithOneDrawCall { get; set; }


        /// <summary>
        /// Gets or sets the thickness limit for drawing connected lines as disconnected lines.
        /// </summary>
        [System.Obsolete("RenderConnectedLinesAsDisconnected is obsolete and not used any more because Elvozo.DXEngine v2.3 and newer support full hardware rendering of connected 3D lines. If you still want to render connected lines as disconnected, then manually convert polylines into multiple lines and rendered them.")]
        public double RenderConnectedLinesAsDisconnectedLinesThicknessLimit { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether GeometryShader is used to generate triangles needed to render 3D lines.
        /// Default is true.
        /// </summary>
        public bool UseGeometryShaderFor3DLines
        {
            get => _useGeometryShaderFor3DLines;
            set => _useGeometryShaderFor3DLines = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the 3D lines are rendered anti-aliased.
        /// Default is true.
        /// </summary>
        public bool RenderAntialiased3DLines
        {
            get => _renderAntialiased3DLines;
            set => _renderAntialiased3DLines = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the scene should automatically be updated before each frame is rendered (with RenderScene method).
        /// <para>Default value is true.</para>
        /// </summary>
        public bool IsAutomaticallyUpdatingBeforeEachRender { get; set; }

        /// <summary>
        /// <para>This property returns last initialized VirtualRealityProvider used when rendering the scene.</para>
        /// <para>Initialize virtual reality rendering by calling <see cref="InitializeVirtualRealityRendering"/> method.</para>
        /// </summary>
        public VirtualRealityProviderBase VirtualRealityProvider { get; private set; }

        /// <summary>
        /// <para>This property returns the first initialized ShadowRenderingProvider used when rendering the scene.</para>
        /// <para>Initialize shadow rendering by calling <see cref="InitializeShadowRendering"/> method.</para>
        /// </summary>
        [System.Obsolete("ShadowRenderingProvider property is obsolete because it is possible to use multiple shadow rendering providers. Use GetShaderBytecodeProviders method to get an array of shadow rendering providers. This methods still returns the first shadow rendering provider, but when multiple providers are initialized, the GetShaderBytecodeProviders method needs to be used.")]
        public ShadowRenderingProviderBase ShadowRenderingProvider { get; private set; }

        /// <summary>
        /// RenderingQueues defines the list of queues that are used to render the 3D objects. The order of objects in the list also defines the order of rendering.
        /// The default rendering queues are: Background, ComplexGeometry, StandardGeometry, OtherGeometry, LineGeometry, Foreground, Transparent and Overlay.
        /// </summary>
        public ReadOnlyCollection<RenderingQueue> RenderingQueues { get; private set; }

        /// <summary>
        /// BackgroundRenderingQueue contains all the 3D objects that need to rendered first - they are always in background (for example a Skybox).
        /// BackgroundRenderingQueue is added as first item to the RenderingQueues collection.
        /// </summary>
        public RenderingQueue BackgroundRenderingQueue { get; private set; }

        /// <summary>
        /// ComplexGeometryRenderingQueue contains complex geometry objects (with at least MeshTriangleIndicesCountRequiredForComplexGeometry triangle indices).
        /// </summary>
        public RenderablePrimitiveRenderingQueue ComplexGeometryRenderingQueue { get; private set; }

        /// <summary>
        /// LineGeometryRenderingQueue contains 3D line geometry objects (ThickLineEffect).
        /// </summary>
        public RenderablePrimitiveRenderingQueue LineGeometryRenderingQueue { get; private set; }

        /// <summary>
        /// OtherGeometryRenderingQueue contains all other 3D objects that are rendered with their default materials.
        /// </summary>
        public MaterialSortedRenderingQueue OtherGeometryRenderingQueue { get; private set; }

        /// <summary>
        /// StandardGeometryRenderingQueue contains standard geometry objects (StandardEffect).
        /// </summary>
        public MaterialSortedRenderingQueue StandardGeometryRenderingQueue { get; private set; }

        /// <summary>
        /// GeometryRenderingQueue is the same as OtherGeometryRenderingQueue.
        /// </summary>
        [System.Obsolete("GeometryRenderingQueue is obsolete because it was slit into ComplexGeometryRenderingQueue, LineGeometryRenderingQueue, OtherGeometryRenderingQueue and StandardGeometryRenderingQueue. Please add your objects to any of those RenderingQueues. The value of GeometryRenderingQueue is the same as OtherGeometryRenderingQueue.")]
        public RenderingQueue GeometryRenderingQueue { get; private set; }

        /// <summary>
        /// ForegroundRenderingQueue contains all the 3D objects that need to rendered after geometry queues and before TransparentRenderingQueue.
        /// </summary>
        public RenderingQueue ForegroundRenderingQueue { get; private set; }

        /// <summary>
        /// TransparentRenderingQueue contains transparent 3D objects - they can be sorted from back to front before rendering.
        /// </summary>
        public CameraDistanceSortedRenderingQueue TransparentRenderingQueue { get; private set; }


        /// <summary>
        /// OverlayRenderingQueue contains all the 3D objects that need to rendered after TransparentRenderingQueue.
        /// </summary>
        public RenderingQueue OverlayRenderingQueue { get; private set; }

        /// <summary>
        /// RenderingSteps defines how the 3D scene will be rendered (step by step). Default rendering steps can be modified or completely new rendering steps can be defined.
        /// </summary>
        public RenderingStepsList RenderingSteps { get; private set; }

        /// <summary>
        /// DefaultInitializeRenderingStep
        /// </summary>
        public InitializeRenderingStep DefaultInitializeRenderingStep { get; private set; }

        /// <summary>
        /// DefaultPrepareRenderTargetsRenderingStep
        /// </summary>
        public PrepareRenderTargetsRenderingStep DefaultPrepareRenderTargetsRenderingStep { get; private set; }

        /// <summary>
        /// Default RenderObjects rendering step.
        /// </summary>
        public RenderObjectsRenderingStep DefaultRenderObjectsRenderingStep { get; private set; }

        /// <summary>
        /// Default ResolveBackBufferRenderingStep rendering step.
        /// </summary>
        public ResolveBackBufferRenderingStep DefaultResolveBackBufferRenderingStep { get; private set; }

        /// <summary>
        /// Default RenderSpritesRenderingStep rendering step.
        /// </summary>
        public RenderSpritesRenderingStep DefaultRenderSpritesRenderingStep { get; private set; }

        /// <summary>
        /// Default CompleteRendering rendering step.
        /// </summary>
        public CompleteRenderingStep DefaultCompleteRenderingStep { get; private set; }

        /// <summary>
        /// Default RenderingSteps group to render post-processing effects
        /// </summary>
        public RenderingStepsGroup DefaultRenderPostProcessingRenderingStepsGroup { get; private set; }

        /// <summary>
        /// Default RenderPostProcessing rendering step.
        /// </summary>
        public RenderPostProcessingRenderingStep DefaultRenderPostProcessingRenderingStep { get; private set; }

        /// <summary>
        /// Default PreparePostProcessing rendering step.
        /// </summary>
        public PreparePostProcessingRenderingStep DefaultPreparePostProcessingRenderingStep { get; private set; }

        /// <summary>
        /// Set to true to sort objects in MaterialSortedRenderingQueues by material. This improves performance.
        /// </summary>
        public bool IsMaterialSortingEnabled
        {
            get { return _isMaterialSortingEnabled; }
            set
            {
                // The field is stored even before the queues exist. CreateDefaultRenderingQueues
                // reads it later and applies it.
                _isMaterialSortingEnabled = value;

                if (this.RenderingQueues != null)
                {
                    bool changed = SetMaterialSortingForRenderingQueues(value);

                    // A re-render is requested only when sorting is turned on and a queue actually
                    // changed. Turning sorting off does not dirty the scene.
                    if (value == true && changed)
                        NotifyChange(ChangeNotifications.OtherChange);
                }
            }
        }

        /// <summary>
        /// Set to true to sort objects in CameraDistanceSortedRenderingQueues (TransparentRenderingQueue) by camera distance.
        /// </summary>
        public bool IsTransparencySortingEnabled
        {
            get { return _isTransparencySortingEnabled; }
            set
            {
                _isTransparencySortingEnabled = value;

                if (this.RenderingQueues != null)
                {
                    bool changed = SetTransparencySortingForRenderingQueues(value);

                    if (value == true && changed)
                        NotifyChange(ChangeNotifications.OtherChange);
                }
            }
        }

        /// <summary>
        /// Returns the RenderingContext object that is used to render complete scene. This is also the RenderingContext that is send with all actions on RenderingSteps.
        /// </summary>
        public RenderingContext RenderingContext { get; private set; }

        /// <summary>
        /// Gets or sets whether the back buffer is created as a shared texture that can be used by WPF.
        /// When null, the value is determined when the back buffer is created.
        /// </summary>
        public bool? UseSharedWpfTexture { get; set; }

        /// <summary>
        /// PostProcesses defines a list of PostProcessBase classes that define additional post processing effects.
        /// </summary>
        public ObservableCollection<PostProcessBase> PostProcesses { get; private set; }

        /// <summary>
        /// Property that returns Direct3D11 device object.
        /// </summary>
        public Device     Device             { get; private set; }

        /// <summary>
        /// IsInitialized property tells whether any one of Initialize methods was called on this DXScene or not.
        /// </summary>
        public bool       IsInitialized      { get; private set; }

        /// <summary>
        /// Property that tells whether the back buffer was already initialized.
        /// </summary>
        public bool       BuffersInitialized { get { return BackBuffer != null; } }

        /// <summary>
        /// Returns the value for showing whether SwapChain was already created and used for rendering.
        /// </summary>
        public bool IsSwapChainCreated { get { return this.RenderingContext != null && this.RenderingContext.SwapChain != null; } }

        /// <summary>
        /// DXDevice property returns the parent DXDevice object that is used by this DXScene.
        /// DXDevice can be shared between many DXScenes.
        /// </summary>
        public DXDevice DXDevice { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// AfterFrameInitialized event occurs after every frame is initialized.
        /// </summary>
        public event RenderingEventHandler AfterFrameInitialized;

        /// <summary>
        /// AfterObjectsRendered event occurs after all objects in the 3D scene are rendered.
        /// </summary>
        public event RenderingEventHandler AfterObjectsRendered;

        /// <summary>
        /// AfterUpdated event occurs after the scene was updated in RenderScene method. Setting IsRenderNeeded in event args can prevent or force rendering.
        /// </summary>
        public event UpdateStatusEventHandler AfterUpdated;

        /// <summary>
        /// AfterFrameRendered event occurs after a frame is rendered.
        /// </summary>
        public event RenderingEventHandler AfterFrameRendered;

        /// <summary>
        /// BackBufferReady event occurs when the rendered image is ready in the StagingBackBuffer.
        /// </summary>
        public event BackBufferReadyEventHandler BackBufferReady;

        /// <summary>
        /// The DeviceRemoved event occurs when the Direct3D device gets removed from the system.
        /// This can happen when a graphic card stops working or is removed from the system
        /// or when the graphics driver is updated.
        /// </summary>
        public event Elvozo.DirectX.Common.DeviceRemovedEventHandler DeviceRemoved;

        /// <summary>
        /// Occurs when the DXScene's size changed.
        /// </summary>
        public event System.EventHandler SizeChanged;

        /// <summary>
        /// HardwareAccelerate3DLineSettingsChanged event occurs when any of the hardware line settings change
        /// </summary>
        public event System.EventHandler HardwareAccelerate3DLineSettingsChanged;

        /// <summary>
        /// Raises AfterUpdated event.
        /// </summary>
        protected void OnAfterUpdated(UpdateStatusEventArgs updateStatusEventArgs)
        {
            if (AfterUpdated != null)
                AfterUpdated(this, updateStatusEventArgs);
        }

        /// <summary>
        /// Raises AfterFrameRendered event.
        /// </summary>
        protected void OnAfterFrameRendered(RenderingEventArgs renderingEventArgs)
        {
            if (AfterFrameRendered != null)
                AfterFrameRendered(this, renderingEventArgs);
        }

        /// <summary>
        /// Raises BackBufferReady event.
        /// </summary>
        protected void OnBackBufferReady(BackBufferReadyEventArgs backBufferReadyEventArgs)
        {
            if (BackBufferReady != null)
                BackBufferReady(this, backBufferReadyEventArgs);
        }

        /// <summary>
        /// Raises AfterFrameInitialized event.
        /// </summary>
        protected void OnAfterFrameInitialized(RenderingEventArgs renderingEventArgs)
        {
            if (AfterFrameInitialized != null)
                AfterFrameInitialized(this, renderingEventArgs);
        }

        /// <summary>
        /// Raises AfterObjectsRendered event.
        /// </summary>
        protected void OnAfterObjectsRendered(RenderingEventArgs renderingEventArgs)
        {
            if (AfterObjectsRendered != null)
                AfterObjectsRendered(this, renderingEventArgs);
        }

        /// <summary>
        /// Raises SizeChanged event.
        /// </summary>
        protected void OnSizeChanged()
        {
            if (SizeChanged != null)
                SizeChanged(this, null);
        }

        /// <summary>
        /// Raises HardwareAccelerate3DLineSettingsChanged event.
        /// </summary>
        protected void OnHardwareAccelerate3DLineSettingsChanged()
        {
            if (HardwareAccelerate3DLineSettingsChanged != null)
                HardwareAccelerate3DLineSettingsChanged(this, null);
        }

        internal void RaiseAfterFrameInitialized(RenderingContext renderingContext)
        {
            if (AfterFrameInitialized == null)
                return;

            RenderingEventArgs renderingEventArgs;
            // This assumes _onAfterFrameRenderedEventArgs is already created, which happens in
            // InitializeScenePrivate. Other contexts, such as RenderToBitmap, get fresh args.
            if (_onAfterFrameRenderedEventArgs.RenderingContext == renderingContext)
                renderingEventArgs = _onAfterFrameRenderedEventArgs;
            else
                renderingEventArgs = new RenderingEventArgs(renderingContext);

            OnAfterFrameInitialized(renderingEventArgs);
        }

        internal void RaiseAfterObjectsRendered(RenderingContext renderingContext)
        {
            if (AfterObjectsRendered == null)
                return;

            RenderingEventArgs renderingEventArgs;
            if (_onAfterFrameRenderedEventArgs.RenderingContext == renderingContext)
                renderingEventArgs = _onAfterFrameRenderedEventArgs;
            else
                renderingEventArgs = new RenderingEventArgs(renderingContext);

            OnAfterObjectsRendered(renderingEventArgs);
        }

        #endregion

        #region Back buffer and swap chain properties

        /// <summary>
        /// BackgroundColor property gets or sets the background color of the rendered image.
        /// </summary>
        public Color4 BackgroundColor { get; set; }

        /// <summary>
        /// Property returns the width of the back buffer.
        /// </summary>
        public int Width
        {
            // This is the supersampled buffer width, not the requested output width. With
            // SupersamplingCount 4, a 400 pixel wide scene reports 800.
            get { return (int)Viewport.Width; }
        }

        /// <summary>
        /// Property returns the height of the back buffer.
        /// </summary>
        public int Height
        {
            get { return (int)Viewport.Height; }
        }

        /// <summary>
        /// Viewport is the view (rectangle) of the rendered image.
        /// </summary>
        public ViewportF Viewport { get; private set; }


        /// <summary>
        /// BackBuffer 2D texture that is rendered with the final image.
        /// </summary>
        public Texture2D BackBuffer { get; private set; }

        /// <summary>
        /// BackBufferDescription holds the description of the BackBuffer texture.
        /// </summary>
        public Texture2DDescription BackBufferDescription { get; private set; }

        /// <summary>
        /// BackBufferRenderTargetView is the RenderTargetView of the final rendered image.
        /// </summary>
        public RenderTargetView BackBufferRenderTargetView { get; private set; }

        /// <summary>
        /// DepthStencilView of the render target.
        /// </summary>
        public DepthStencilView DepthStencilView { get; private set; }


        /// <summary>
        /// MSAABackBuffer is a 2D texture RenderTarget where the scene is rendered with multisampling.
        /// This texture is resolved (down-sampled) into the BackBuffer texture.
        /// </summary>
        public Texture2D MSAABackBuffer { get; private set; }

        /// <summary>
        /// MSAABackBufferDescription holds the description of the MSAABackBuffer texture.
        /// </summary>
        public Texture2DDescription MSAABackBufferDescription { get; private set; }

        /// <summary>
        /// MSAABackBufferRenderTargetView is the RenderTargetView of the multisampled rendered image.
        /// </summary>
        public RenderTargetView MSAABackBufferRenderTargetView { get; private set; }


        /// <summary>
        /// SSAABackBuffer is a 2D texture RenderTarget where the scene is rendered with supersampling.
        /// This texture is down-sampled into the BackBuffer texture.
        /// </summary>
        public Texture2D SSAABackBuffer { get; private set; }

        /// <summary>
        /// SSAABackBufferDescription holds the description of the SSAABackBuffer texture.
        /// </summary>
        public Texture2DDescription SSAABackBufferDescription { get; private set; }

        /// <summary>
        /// SSAABackBufferRenderTargetView is the RenderTargetView of the super-sampled rendered image.
        /// </summary>
        public RenderTargetView SSAABackBufferRenderTargetView { get; private set; }

        /// <summary>
        /// SSAABackBufferShaderResourceView is used to access the super-sampled image in shaders.
        /// </summary>
        public ShaderResourceView SSAABackBufferShaderResourceView { get; private set; }


        /// <summary>
        /// StagingBackBuffer is a CPU readable texture that gets a copy of the rendered image.
        /// </summary>
        public Texture2D StagingBackBuffer { get; private set; }

        /// <summary>
        /// StagingBackBufferDescription holds the description of the StagingBackBuffer texture.
        /// </summary>
        public Texture2DDescription StagingBackBufferDescription { get; private set; }

        /// <summary>
        /// SSAONormalDepthShaderResourceView provides access to normal and depth render target when SSAO is used.
        /// </summary>
        public ShaderResourceView SSAONormalDepthShaderResourceView { get; internal set; }

        /// <summary>
        /// SSAOShadowMapShaderResourceView provides access to shadow map from standard effect shaders.
        /// </summary>
        public ShaderResourceView SSAOShadowMapShaderResourceView { get; internal set; }

        /// <summary>
        /// Property specifies whether to create BackBufferShaderResourceView when BackBuffer is created.
        /// </summary>
        public bool CreateBackBufferShaderResourceView { get; set; }

        /// <summary>
        /// BackBufferShaderResourceView provides access to rendered image in shaders.
        /// BackBufferShaderResourceView is created only if CreateBackBufferShaderResourceView is set before initializing the DXScene.
        /// </summary>
        public ShaderResourceView BackBufferShaderResourceView { get; private set; }


        /// <summary>
        /// SwapChain is an object that handles presenting back buffer to the screen.
        /// </summary>
        public SwapChain SwapChain { get; private set; }

        /// <summary>
        /// UsedSwapChainEffect specifies the effect used for SwapChain.
        /// </summary>
        public SwapEffect UsedSwapChainEffect { get; private set; }

        /// <summary>
        /// DpiScaleX property defines the DPI scale in X dimension.
        /// DpiScaleX is used to scale the mouse coordinates to real ray coordinates - see GetRayFromCamera method.
        /// </summary>
        public float DpiScaleX { get; set; }

        /// <summary>
        /// DpiScaleY property defines the DPI scale in Y dimension.
        /// DpiScaleY is used to scale the mouse coordinates to real ray coordinates - see GetRayFromCamera method.
        /// </summary>
        public float DpiScaleY { get; set; }

        #endregion

        #region Settings properties

        /// <summary>
        /// ShaderQuality allows using different shader versions.
        /// If lower quality is used then DXViewportView can be rendered on lower hardware
        /// with cost of lower quality.
        /// </summary>
        public ShaderQuality ShaderQuality { get; set; }

        /// <summary>
        /// ExecutePixelShaderPerSample specifies whether the pixel shader will be execute per every sample.
        /// </summary>
        [System.Obsolete("ExecutePixelShaderPerSample is obsolete. Use SupersamplingCount instead.")]
        public bool ExecutePixelShaderPerSample { get; set; }

        private Format _depthStencilBufferFormat;

        /// <summary>
        /// Z buffer (DepthStencilBuffer) format.
        /// Default value is DXDevice.StandardDepthStencilFormat.
        /// </summary>
        public Format DepthStencilBufferFormat
        {
            get { return _depthStencilBufferFormat; }
            // Changing the format takes effect at the next EnsureDepthStencilViewSize call, which
            // disposes a view created with a different format.
            set { _depthStencilBufferFormat = value; }
        }

        private int _maxBackgroundThreadsCount;

        /// <summary>
        /// MaxBackgroundThreadsCount specifies the maximum number of the background threads that are used to create Direct3D11 DeviceCommandLists.
        /// Default value is the number of processors minus one, but not more than 7.
        /// </summary>
        public int MaxBackgroundThreadsCount
        {
            get { return _maxBackgroundThreadsCount; }
            set
            {
                // The value is always stored, but a running manager (the scene's, or else the
                // device's) is only asked to shrink, never to grow. A negative (automatic) count
                // shrinks nothing.
                _maxBackgroundThreadsCount = value;
                var backgroundThreadsManager = this.BackgroundThreadsManager ?? this.DXDevice?.BackgroundThreadsManager;
                if (backgroundThreadsManager != null && value >= 0 && value < backgroundThreadsManager.ThreadsCount)
                {
                    backgroundThreadsManager.SetupThreads(value);
                }
            }
        }

        /// <summary>
        /// IsCachingCommandLists determines whether DeviceCommandLists can be cached to achieve higher performance.
        /// </summary>
        public bool IsCachingCommandLists { get; set; }

        /// <summary>
        /// BackgroundThreadsManager object manages the background threads used by this DXScene.
        /// </summary>
        public BackgroundThreadsManager BackgroundThreadsManager { get; set; }

        /// <summary>
        /// Returns true if rendering is currently in progress.
        /// </summary>
        public bool IsRendering { get { return _isRendering; } }

        /// <summary>
        /// Returns the collection of lights in the scene.
        /// </summary>
        public List<ILight> Lights { get; private set; }

        /// <summary>
        /// UsedMultisamplingDescription defines the multisampling description that was used to create back buffers.
        /// The value can be different from the preferedMultisampleCount value used in Initialize methods.
        /// </summary>
        public SampleDescription UsedMultisamplingDescription { get { return _multisampleDescription; } }

        /// <summary>
        /// MultisampleCount value defines the used multisampling count.
        /// Default value is 4 (4x multisampling).
        /// </summary>
        public int MultisampleCount { get; private set; }

        /// <summary>
        /// SupersamplingCount value defines the used super-sampling count.
        /// Default value is 1 (super-sampling not used). Other supported values are 4, 16 and 64.
        /// Supersampling renders the scene to a bigger texture that is then down-sampled to the final back buffer.
        /// </summary>
        public int SupersamplingCount { get; private set; }

        /// <summary>
        /// The square root of the SupersamplingCount property - width and height scale of the super-sampling buffer.
        /// </summary>
        public float SupersamplingFactor { get { return (float)System.Math.Sqrt(this.SupersamplingCount); } }

        /// <summary>
        /// The IsEnabled property can prevent rendering a DXScene.
        /// IsEnabled cannot be set to true before the back buffers are initialized.
        /// </summary>
        public bool IsEnabled
        {
            // Null (no buffers yet) reads as false.
            get { return _isEnabled ?? false; }
            set
            {
                // The comparison with bool? also treats null as different from false, so setting
                // false on an uninitialized scene stores false.
                if (_isEnabled == value)
                    return;
                
                // When _isEnabled == null it means that no back buffers are initialized => we cannot set IsEnabled to true
                if (value == true && _isEnabled == null)
                    return;

                _isEnabled = value;

                // Only enabling dirties the scene, so the next render picks it up. Disabling needs
                // no render.
                if (value)
                    NotifyChange(ChangeNotifications.IsEnabledChanged);
            }
        }


        /// <summary>
        /// OptimizeNearAndFarCameraPlanes allows changing near and far camera planes when the camera or the scene bounds change.
        /// Optimized values for near and far camera planes give better depth buffer precision.
        /// Default values is true.
        /// </summary>
        public bool OptimizeNearAndFarCameraPlanes
        {
            get { return _optimizeNearAndFarCameraPlanes; }
            set { _optimizeNearAndFarCameraPlanes = value; }
        }

        /// <summary>
        /// When OptimizeNearAndFarCameraPlanes is used, MinNearPlaneDistance defines the minimal near plane distance (when bigger than 0).
        /// </summary>
        public float MinNearPlaneDistance
        {
            get { return _minNearPlaneDistance; }
            set { _minNearPlaneDistance = value; }
        }

        /// <summary>
        /// When OptimizeNearAndFarCameraPlanes is used, MaxFarPlaneDistance defines the maximal far plane distance (when bigger than 0).
        /// </summary>
        public float MaxFarPlaneDistance
        {
            get { return _maxFarPlaneDistance; }
            set { _maxFarPlaneDistance = value; }
        }


        private ICamera _camera;

        /// <summary>
        /// Camera is the camera object that is used to define the position and direction of the camera.
        /// </summary>
        public ICamera Camera
        {
            get { return _camera; }
            set
            {
                if (this._camera == value)
                    return;

                // The camera is detached from its previous owner before it is hooked to this
                // scene, so CameraChanged stays subscribed only once.
                if (value != null && value.ParentDXScene != null && value.ParentDXScene != this)
                    throw new DXEngineException("Cannot assign camera to DXScene if the camera is already assigned to another DXScene.");

                if (_camera != null)
                {
                    _camera.ParentDXScene = null;
                    _camera.CameraChanged -= camera_CameraChanged;
                }

                // Camera changes are routed into the dirty flags, so moving the camera triggers
                // the next conditional render.
                _camera = value;

                if (_camera != null)
                {
                    _camera.ParentDXScene = this;
                    _camera.CameraChanged += camera_CameraChanged;
                }
            }
        }

        private void camera_CameraChanged(object sender, System.EventArgs e)
        {
            NotifyChange(ChangeNotifications.CameraChanged);
        }

        #endregion

        #region Statistics and scene properties
        /// <summary>
        /// FrameNumber is increased each time a frame is rendered.
        /// </summary>
        public int FrameNumber { get; private set; }

        /// <summary>
        /// <para>Statistics property holds rendering statistics. It is set only when DXDiagnostics.IsCollectingStatistics is true.</para>
        /// <para>Note that calculating statistics is slow and should only be used for diagnostic purposes.</para>
        /// </summary>
        public RenderingStatistics Statistics { get; private set; }

        /// <summary>
        /// <para>RootNode property is the base SceneNode that holds all the visuals that should be rendered in the 3D scene.
        /// Each SceneNode may have child SceneNodes and this way complex 3D scene can be created.</para>
        /// </summary>
        public SceneNode RootNode
        {
            get { return _rootNode; }
            set
            {
                if (this._rootNode == value)
                    return;

                if (_rootNode != null)
                {
                    // The old root is attached and then detached, so that the old root goes
                    // through a full detach before the new root is initialized.
                    _rootNode.AttachToScene(this);
                    _rootNode.DetachFromScene();

                    _rootNode = null;
                }

                if (value != null)
                {
                    _rootNode = value;
                    // The new root allocates its resources for this scene immediately. Its
                    // contents are collected into queues on the next render because of
                    // SceneNodesCountChanged.
                    _rootNode.InitializeResources(this);
                }

                NotifyChange(ChangeNotifications.SceneNodesCountChanged);
            }
        }

        #endregion
    }
}
