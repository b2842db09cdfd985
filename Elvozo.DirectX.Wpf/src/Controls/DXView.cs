using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpDX;
using SharpDX.Direct3D;
using Elvozo.DirectX.Common;
using Elvozo.DirectX.Models;
using Elvozo.DirectX.PostProcessing;
using Elvozo.DirectX.Logs;

namespace Elvozo.DirectX.Controls
{
    /// <summary>
    /// DXView class is base class for all the classes that can show a DXScene in WPF.
    /// DXView defines properties and methods that are used by its derived classes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// DXView class holds a DXScene and is the main medium between rendering on DirectX and displaying the image by WPF.
    /// </para>
    /// <para>
    /// There are two rendering presentation types that are supported (and defined in PresentationType property).
    /// </para>
    /// <para>
    /// <b>DXView</b> is an abstract class that cannot be instantiated - only its derived classes can be instantiated and added to WPF window.
    /// </para>
    /// <para>
    /// When <b>IsAutomaticallyUpdatingDXScene</b> property is set to true (this is by default) the Update method is called before each frame is rendered. This can be disabled by setting IsAutomaticallyUpdatingDXScene to false.
    /// </para>
    /// </remarks>
    /// <seealso cref="DXScene"/>
    /// <seealso cref="IDXResource"/>
    public abstract class DXView : FrameworkElement, IDisposableDXResource
    {
        internal static readonly object LogContext = null;

        internal Dictionary<object, string> ObjectNames;

        private long _id;

        /// <summary>
        /// Gets the ID of the resource (DXDevice, DXScene, Shader, etc.)
        /// <para>
        /// Id values are created sequentially and are unique across all values (for one application process).
        /// </para>
        /// </summary>
        /// <value>The id.</value>
        public long Id
        {
            get { return _id; }
            private set { _id = value; }
        }


        private bool _isDisposed;

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        public bool IsDisposed
        {
            get { return _isDisposed; }
            private set { _isDisposed = value; }
        }

        /// <summary>
        /// Disposing event is raised when the Dispose() is called as the first action
        /// </summary>
        public event EventHandler<EventArgs> Disposing;

        // This is a backing field for the Disposables property.
        private DisposeList _disposeList;

        /// <summary>
        /// The root Border that contains the presentation control (DXImage, D3DHost or Viewport3D).
        /// </summary>
        protected readonly Border rootBorder;

        private bool _isRegisteredForCompositionRendering;

        private float _aspectRatio;

        private ToNonPremultipliedAlphaPostProcess _toNonPremultipliedAlphaPostProcess;

        private static bool _isSettingUpLine3DFactory;

        private bool _forceD3DHostPositionAndSize;

        private bool _ignoreForcePainting;

        /// <summary>
        /// True while the object is between BeginInit and EndInit calls.
        /// </summary>
        protected bool isInitializing;

        private TimeSpan _lastRenderingTime;

        private GraphicsProfile _initializingGraphicsProfile;

        /// <summary>
        /// Gets a list of objects that will be disposed when the DXView is disposed
        /// </summary>
        /// <value>The disposables.</value>
        public DisposeList Disposables
        {
            get
            {
                // The list is created lazily. Dispose disposes it and then sets it back to null.
                if (_disposeList == null)
                    _disposeList = new DisposeList();

                return _disposeList;
            }
        }

        /// <summary>
        /// Gets if the scene is initialized.
        /// </summary>
        /// <value>The scene is initialized.</value>
        public bool IsSceneInitialized
        {
            // A profile is set only after successful setup, so it doubles as the "initialized"
            // flag.
            get { return UsedGraphicsProfile != null; }
        }

        private bool _isAutomaticallyUpdatingDXScene;

        /// <summary>
        /// Gets or sets a value indicating whether the Update method is automatically called for each frame.
        /// </summary>
        /// <value>
        /// <c>True</c> when the scene content is automatically updated before each rendering; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// <para>
        /// When this value is set to true the Update() method is called automatically for each frame before the scene is rendered.
        /// </para>
        /// </remarks>
        public bool IsAutomaticallyUpdatingDXScene
        {
            get { return _isAutomaticallyUpdatingDXScene; }
            set
            {
                _isAutomaticallyUpdatingDXScene = value;
                
                // The value is forwarded to the scene when one exists. CreateDXSceneDeviceAndScene
                // copies it into a scene created later.
                if (dxScene != null)
                    dxScene.IsAutomaticallyUpdatingBeforeEachRender = _isAutomaticallyUpdatingDXScene;
            }
        }

        private bool _isTransparencySortingEnabled;

        /// <summary>
        /// Transparency sorting will order the visual objects' back-to-front depth order before rendering.
        /// <para>
        /// Default value is false.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Transparency sorting is used for rendering transparent visual objects blended with the background.
        /// The value is also set to the IsTransparencySortingEnabled property on DXScene.
        /// </para>
        /// </remarks>
        public bool IsTransparencySortingEnabled
        {
            get { return _isTransparencySortingEnabled; }
            set
            {
                _isTransparencySortingEnabled = value;

                if (dxScene != null)
                    dxScene.IsTransparencySortingEnabled = _isTransparencySortingEnabled;
            }
        }

        private bool _isWaitingInBackgroundUntilRendered;

        /// <summary>
        /// A value indicating if the DXScene waits in a background thread until the rendering is complete before the image is invalidated.
        /// <para>
        /// Waiting in background is not enabled when child DXViews use master rendering steps.
        /// </para>
        /// </summary>
        public bool IsWaitingInBackgroundUntilRendered
        {
            get 
            {
                return _isWaitingInBackgroundUntilRendered;
            }
            set
            {
                _isWaitingInBackgroundUntilRendered = value;

                var isWaitingInBackgroundUntilRendered = value;

                // Background waiting cannot be turned on while any child shares the master's
                // rendering steps. The stored field still keeps the requested value, but the
                // subscription follows the effective value.
                if (_childDXViews != null)
                {
                    for (var i = 0; i < _childDXViews.Count; i++)
                    {
                        if (_childDXViews[i]._useMasterRenderingSteps)
                        {
                            isWaitingInBackgroundUntilRendered = false;
                            Log.Write(LogCategory.Warning, Id, "Prevented enabling IsWaitingInBackgroundUntilRendered because child DXViews use master rendering step. To enable background waiting create child DXView with their own rendering steps (set useMasterRenderingSteps parameter to false).");
                            break;
                        }
                    }
                }

                if (isWaitingInBackgroundUntilRendered)
                {
                    SetupBackgroundWaitingSubscribeMethod();
                }
                else
                {
                    ClearBackgroundWaitingSubscribeMethod();
                }
            }
        }

        private GraphicsProfile[] _graphicsProfiles;

        /// <summary>
        /// Gets or sets a list of GraphicsProfiles to use for rendering DXView.
        /// <para>The DXView will use the first GraphicsProfile that can be initialized on the computer where it runs.</para>
        /// </summary>
        /// <value>The graphics profiles.</value>
        /// <remarks>
        /// <para>
        /// The list will be tried from the beginning to the end and the first GraphicsProfile that can be initialized is used by DXView.
        /// </para>
        /// <para>
        /// GraphicsProfileRejected event can be used to get the GraphicsProfile that was rejected and the reason why it was rejected.
        /// </para>
        /// </remarks>
        public GraphicsProfile[] GraphicsProfiles
        {
            get { return _graphicsProfiles; }
            set { _graphicsProfiles = value; }
        }

        private GraphicsProfile _usedGraphicsProfile;
        /// <summary>
        /// Gets the graphics profile that was used for rendering.
        /// </summary>
        /// <value>The used graphics profile.</value>
        public GraphicsProfile UsedGraphicsProfile
        {
            get
            {
                return _usedGraphicsProfile;
            }
            private set
            {
                _usedGraphicsProfile = value;
            }
        }

        /// <summary>
        /// The array containing 3 default GraphicsProfiles: NormalQualityHardwareRendering, NormalQualitySoftwareRendering and Wpf3D.
        /// </summary>
        public static readonly GraphicsProfile[] DefaultGraphicsProfiles = new [] { GraphicsProfile.NormalQualityHardwareRendering, GraphicsProfile.NormalQualitySoftwareRendering, GraphicsProfile.Wpf3D };

        /// <summary>
        /// This event can be used to get a GraphicsProfile that was rejected for initializing the DXView
        /// <para>
        /// If a GraphicsProfile cannot be initialized, then DXView will try to use the next GraphicsProfile in the GraphicsProfiles list.
        /// </para>
        /// </summary>
        public event EventHandler<GraphicsProfileRejectedEventArgs> GraphicsProfileRejected;

        private bool _isDXDeviceOwner;
        private bool _isDXSceneOwner;

        private bool _useMasterRenderingSteps; // true when DXView was created with useMasterRenderingSteps set to true

        /// <summary>
        /// Child DXViews that use master DXView rendering
        /// </summary>
        private List<DXView> _childDXViews;

        /// <summary>
        /// Gets a list of child DXView objects that use master DXView rendering
        /// </summary>
        public List<DXView> ChildDXViews
        {
            get { return _childDXViews; }
        }

        /// <summary>
        /// If this DXView does use Master DXView rendering, then this property returns a master DXView that holds information about rendering steps.
        /// </summary>
        public DXView MasterDXView
        {
            get { return masterDXView; }
        }


        /// <summary>
        /// dxDevice contains information on direct3D device.
        /// </summary>
        protected DXDevice dxDevice;

        /// <summary>
        /// Gets the DXDevice object that contains information about DirectX device.
        /// <para>
        /// This property can be null if the scene is not initialized yet.
        /// </para>
        /// </summary>
        /// <value>The DXDevice.</value>
        /// <seealso cref="DXScene"/>
        /// <seealso cref="DXDevice"/>
        public DXDevice DXDevice
        {
            get { return dxDevice; }
        }

        /// <summary>
        /// This is a reference to master DXView that is used for rendering by this DXView. It is null when this DXView was not created with a master DXView.
        /// </summary>
        protected DXView masterDXView;

        /// <summary>
        /// dxScene contains all information required for rendering DirectX scene.
        /// <para>
        /// dxScene is initialized in <see cref="DXView.InitializeScene()"/> method.
        /// </para>
        /// </summary>
        protected DXScene dxScene;

        /// <summary>
        /// Gets the DXScene object that contains information about DirectX rendering.
        /// <para>
        /// This property can be null if the scene is not initialized yet.
        /// </para>
        /// </summary>
        /// <value>The DXScene.</value>
        public DXScene DXScene
        {
            get { return dxScene; }
        }

        /// <summary>
        /// DXAttributeCollectionProperty
        /// </summary>
        public static readonly DependencyProperty DXAttributeCollectionProperty =
            DependencyProperty.RegisterAttached("DXAttributeCollection", typeof(DXAttributeCollection), typeof(DXView));

        /// <summary>
        /// GetDXAttributeCollection
        /// </summary>
        /// <param name="element">UIElement</param>
        /// <returns>DXAttributeCollection</returns>
        [System.Windows.AttachedPropertyBrowsableForChildren()]
        public static object GetDXAttributeCollection(UIElement element)
        {
            return element.GetValue(DXAttributeCollectionProperty);
        }

        /// <summary>
        /// SetDXAttributeCollection
        /// </summary>
        /// <param name="element">UIElement</param>
        /// <param name="newValue">DXAttributeCollection</param>
        public static void SetDXAttributeCollection(UIElement element, object newValue)
        {
            element.SetValue(DXAttributeCollectionProperty, newValue);
        }

        #region Events

        /// <summary>
        /// SceneUpdating event is raised each time just before the scene is updated in the Update() method.
        /// </summary>
        public event EventHandler SceneUpdating;

        // Raised after the scene is updated in the Update method
        internal event EventHandler SceneUpdatedInternal;

        /// <summary>
        /// SceneRendered event is raised after the scene is rendered.
        /// </summary>
        public event EventHandler SceneRendered;


        /// <summary>
        /// Wpf3DRenderingInitialized event is raised after the Wpf3D rendering is initialized
        /// </summary>
        public event EventHandler Wpf3DRenderingInitialized;

        /// <summary>
        /// DXSceneDeviceCreated event is raised after DXScene is initialized but before the scene is added to container (like DXImage or D3DHost).
        /// </summary>
        public event EventHandler DXSceneDeviceCreated;

        /// <summary>
        /// DXSceneInitialized event is raised after DXScene is initialized.
        /// <para>
        /// This event can be used to execute custom code after DXScene is initialized.
        /// </para>
        /// </summary>
        public event EventHandler DXSceneInitialized;

        /// <summary>
        /// DXRenderSizeChanged event is raised when the DXRenderSize or DXRenderPixelSize properties change.
        /// <para>This event is called on initialization and when the size of the DXView changes.</para>
        /// </summary>
        public event DXViewSizeChangedEventHandler DXRenderSizeChanged;

        /// <summary>
        /// DefaultSystemAdapterChanged event is raised when DXImage moves to another monitor that is represented with another GPU.
        /// </summary>
        public event EventHandler DefaultSystemAdapterChanged;

        #endregion

        private PresentationTypes _presentationType;

        /// <summary>
        /// Gets or sets the type of the presentation.
        /// </summary>
        /// <value>The type of the rendering and presentation.</value>
        /// <remarks>
        /// <para>
        /// The value cannot be changed after the DXView is loaded.
        /// </para>
        /// </remarks>
        public PresentationTypes PresentationType
        {
            get { return _presentationType; }
            set
            {
                if (_presentationType == value)
                    return;

                // The presenter is chosen at initialization, so the value is locked once the view
                // is loaded, except in the designer.
                if (IsLoaded && !IsDesignTime())
                    throw new DXEngineException("PresentationType cannot be changed after DXView or its derived class is loaded!");

                _presentationType = value;
            }
        }


        /// <summary>
        /// BackgroundColorProperty
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty =
            DependencyProperty.Register("BackgroundColor", typeof(System.Windows.Media.Color), typeof(DXView), 
                                        new FrameworkPropertyMetadata(Colors.Transparent, BackgroundColorChanged));

        /// <summary>
        /// BackgroundColor
        /// </summary>
        public System.Windows.Media.Color BackgroundColor
        {
            get { return (System.Windows.Media.Color)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        private static void BackgroundColorChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var dxView = (DXView)target;

            var newColor = (System.Windows.Media.Color)e.NewValue;

            if (dxView.rootBorder != null)
                dxView.rootBorder.Background = new SolidColorBrush(newColor);

            if (dxView.dxScene != null)
            {
                // The scene takes premultiplied colors, so a half-transparent color has its RGB
                // scaled by its alpha.
                dxView.dxScene.BackgroundColor = newColor.ToPremultipliedColor4();
                dxView.dxScene.NotifyChange(DXScene.ChangeNotifications.BackgroundColorChanged);
            }
        }


        private System.Windows.Size _dxRenderSize;
        private SharpDX.Size2 _dxRenderPixelSize;
        private SharpDX.Size2 _dxFinalPixelSize;

        /// <summary>
        /// Gets the DXRenderSize object that contains the current size of the DXScene and is in WPF units.
        /// </summary>
        public System.Windows.Size DXRenderSize
        {
            get { return _dxRenderSize; }
            private set { _dxRenderSize = value; }
        }

        /// <summary>
        /// Gets the DXRenderPixelSize object that contains the current size of the DXScene in device (render) pixels (number of actual pixels)".
        /// </summary>
        public SharpDX.Size2 DXRenderPixelSize
        {
            get { return _dxRenderPixelSize; }
            private set { _dxRenderPixelSize = value; }
        }

        /// <summary>
        /// Gets the DXFinalPixelSize object that contains the size of the final image in actual pixels.
        /// If supersampling is used, then the size is smaller than DXRenderPixelSize.
        /// </summary>
        public SharpDX.Size2 DXFinalPixelSize
        {
            get { return _dxFinalPixelSize; }
            private set { _dxFinalPixelSize = value; }
        }

        /// <summary>
        /// Name of the root DXScene view node.
        /// </summary>
        public const string RootDXSceneViewNodeName = "RootDXSceneViewNode";

        /// <summary>
        /// DXImage that shows the rendered image when DirectXImage presentation type is used.
        /// </summary>
        protected DXImage dxImage;

        /// <summary>
        /// D3DHost that shows the rendered image when DirectXOverlay presentation type is used.
        /// </summary>
        protected D3DHost d3dHost;

        private double _d3DHostWidth;
        private double _d3DHostHeight;

        private System.Windows.Threading.DispatcherTimer _d3dHost_forceRenderingTimer;

        private Action _invalidateD3DImageAction;

        /// <summary>
        /// Viewport3D that is used when WPF 3D rendering is used.
        /// </summary>
        protected Viewport3D rootViewport3D;

        /// <summary>
        /// Initializes the root node of the scene.
        /// </summary>
        protected abstract void InitializeRootNode();

        /// <summary>
        /// Updates the content when DirectX rendering is used.
        /// </summary>
        protected abstract void UpdateContentForDirectX();

        /// <summary>
        /// Updates the content when WPF 3D rendering is used.
        /// </summary>
        protected abstract void UpdateContentForWpf3D();


        /// <summary>
        /// Gets the X-axis scaling factor for the window.
        /// </summary>
        /// <value>The DPI scale X.</value>
        public double DpiScaleX
        {
            get
            {
                // NaN means the DPI has not been resolved yet, and callers then get 1.0.
                if (double.IsNaN(_dpiScaleX))
                    return 1.0;

                return _dpiScaleX;
            }
            set
            {
                // NaN never equals NaN, so the explicit check stops an unresolved value from being
                // seen as a change every time.
                if (value == _dpiScaleX || (double.IsNaN(value) && double.IsNaN(_dpiScaleX)))
                    return;

                _dpiScaleX = value;

                if (dxScene != null)
                    dxScene.DpiScaleX = (float)value;

                // The host or image is repositioned on the next frame, because the pixel size for
                // the same WPF size has changed.
                _forceD3DHostPositionAndSize = true;
            }
        }

        /// <summary>
        /// Gets the Y-axis scaling factor for the window.
        /// </summary>
        /// <value>The DPI scale Y.</value>
        public double DpiScaleY
        {
            get
            {
                if (double.IsNaN(_dpiScaleY))
                    return 1.0;

                return _dpiScaleY;
            }
            set
            {
                if (value == _dpiScaleY || (double.IsNaN(value) && double.IsNaN(_dpiScaleY)))
                    return;

                _dpiScaleY = value;

                if (dxScene != null)
                    dxScene.DpiScaleY = (float)value;

                _forceD3DHostPositionAndSize = true;
            }
        }


        private double _dpiScaleX = double.NaN;
        private double _dpiScaleY = double.NaN;

        #region Constructor

        /// <summary>
        /// DXView constructor with specified DXDevice object.
        /// Use this constructor to create a new DXView instance that must use an existing DXDevice object.
        /// </summary>
        /// <param name="dxDevice">DXDevice object</param>
        public DXView(DXDevice dxDevice) : this()
        {
            if (dxDevice == null)
                throw new ArgumentNullException("dxDevice");

            this.dxDevice = dxDevice;
        }

        /// <summary>
        /// DXView constructor with specified DXScene object.
        /// Use this constructor to create a new DXView instance that must use an existing DXScene object.
        /// </summary>
        /// <param name="dxScene">DXScene object</param>
        public DXView(DXScene dxScene) : this()
        {
            if (dxScene == null)
                throw new ArgumentNullException("dxScene");

            this.dxScene = dxScene;
            dxDevice = dxScene.DXDevice;
        }

        /// <summary>
        /// Create a child DXView instance that uses the DXDevice from the master DXView.
        /// <para>
        /// If useMasterRenderingSteps parameter is true, the rendering steps from the master scene are used; when it is false, this instance of DXView has its own rendering steps and can be used to add custom post processing effects.
        /// </para>
        /// </summary>
        /// <param name="masterDXView">master DXView used for rendering information</param>
        /// <param name="useMasterRenderingSteps">set to true to use the rendering steps from the master DXScene or to false to create a new rendering steps for this DXView</param>
        public DXView(DXView masterDXView, bool useMasterRenderingSteps) : this()
        {
            if (masterDXView == null)
                throw new ArgumentNullException("masterDXView");

            // Only one level of master and child is allowed. A child cannot itself act as a
            // master.
            if (masterDXView.masterDXView != null)
                throw new ArgumentException("Cannot create a child DXView with a masterDXView that is already a child of another masterDXView.");

            this.masterDXView = masterDXView;
            _useMasterRenderingSteps = useMasterRenderingSteps;

            // Children are not updated automatically, because their frames are driven by the
            // master through DXScene_DXSceneDirty.
            IsAutomaticallyUpdatingDXScene = false;

            // If the master has no device yet, the device is taken later in
            // MasterDXViewOnDXSceneInitialized, which unsubscribes itself.
            if (masterDXView.DXScene == null || masterDXView.DXScene.DXDevice == null)
                masterDXView.DXSceneInitialized += MasterDXViewOnDXSceneInitialized;
            else
                dxDevice = masterDXView.DXScene.DXDevice;

            if (masterDXView._childDXViews == null)
                masterDXView._childDXViews = new List<DXView>();

            masterDXView._childDXViews.Add(this);

            // A child that shares the master's rendering steps disables background waiting on the
            // master. This matches the rule in the IsWaitingInBackgroundUntilRendered setter.
            if (useMasterRenderingSteps)
                masterDXView.ClearBackgroundWaitingSubscribeMethod();
        }
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "This is only called in design time and the called code is safe - it would be hard to change the code to work without virtual call")]
        public DXView()
        {
            Id = DXResourceBase.GetNextId(this);

            _aspectRatio = 1;
            IsAutomaticallyUpdatingDXScene = true;
            // The field is set directly, not through the property, so no background subscription
            // is attempted before a scene exists.
            _isWaitingInBackgroundUntilRendered = true;

            GraphicsProfiles = DefaultGraphicsProfiles;

            rootBorder = new Border();

            // The border is registered as the single visual child that VisualChildrenCount and
            // GetVisualChild report.
            AddVisualChild(rootBorder);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // The designer always shows WPF 3D and skips DirectX setup and the Loaded handling.
            if (IsDesignTime())
            {
                SetupWpf3D();
                
                UsedGraphicsProfile = GraphicsProfile.Wpf3D;
            }
            else
            {
                HandleSupportForLine3DFactory();

                Loaded += DXView_Loaded;
                IsVisibleChanged += DXView_IsVisibleChanged;
            }
        }

        private void DXView_Loaded(object sender, RoutedEventArgs e)
        {
            // A disposed view cannot be shown again. Loading it throws instead of rendering with
            // released resources.
            if (IsDisposed)
            {
                Log.Write(LogCategory.Warning, Id, "Loaded a disposed DXView");
                throw new DXEngineException("DXView (or DXViewportView) object that was already disposed cannot be loaded again. Please dispose the DXView when it will not be used any more and not on each unload (for example in TabControl). If you want to dispose DXView in unload event, then you need to create a new instance of DXView (or DXViewportView) that can be used again.");
            }

            DisplayScene();
        }

        private void DXView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Without a device there is no rendering to pause or resume.
            if (dxDevice == null)
                return;

            var isVisible = (bool)e.NewValue;

            if (dxScene != null)
                dxScene.IsEnabled = isVisible;

            if (isVisible)
                SubscribeSceneRendering();
            else
                UnsubscribeSceneRendering();
        }

        private void DisplayScene()
        {
            // A child waits until the master has a scene. MasterDXViewOnDXSceneInitialized calls
            // this method again later.
            if (masterDXView != null && masterDXView.dxScene == null)
                return;

            // An initialization failure is logged and not rethrown, because this runs from the
            // Loaded event.
            if (!IsSceneInitialized)
            {
                try
                {
                    InitializeScene();
                }
                catch (Exception ex)
                {
                    Log.Write(LogCategory.Error, Id, "Error initializing scene", ex);
                }
            }

            double width, height;

            bool isSizeOK = LayoutHelper.GetRenderSize(this, out width, out height);

            if (isSizeOK)
            {
                // The scene exists but has no buffers yet, because the view had no size at
                // initialization.
                if (dxScene != null && !dxScene.BuffersInitialized)
                {
                    // the size of DXView was set after the scene was already initialized
                    try
                    {
                        double actualDpiScaleX, actualDpiScaleY;
                        GetActualDpiScale(out actualDpiScaleX, out actualDpiScaleY);

                        // For example, 500×300 units at a DPI scale of 2 gives 1000×600 pixels.
                        dxScene.Resize((int)(width * actualDpiScaleX), (int)(height * actualDpiScaleY));
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogCategory.Error, "Failed to resize DXScene in DXView_Loaded", ex);
                    }
                }

                if (d3dHost != null)
                    d3dHost.InvalidateVisual();

                if (dxImage != null && !dxImage.IsDXSceneInitialized)
                {
                    try
                    {
                        dxImage.InitializeDXScene(dxScene);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogCategory.Error, "Failed to InitializeDXScene in DXView_Loaded", ex);
                    }
                }

                DXView_SizeChanged(width, height);
            }

            // The background is applied again after initialization in case it changed while the
            // scene was being created.
            if (dxScene != null)
                dxScene.BackgroundColor = BackgroundColor.ToPremultipliedColor4();
        }

        /// <summary>
        /// Initialize the DirectX scene (DXDevice and DXScene).
        /// </summary>
        public void InitializeScene()
        {
            if (IsSceneInitialized)
                return;

            var graphicsProfiles = GraphicsProfiles;
            if (graphicsProfiles == null)
                throw new DXSceneInitializationException("GraphicsProfiles array is not set or empty");

            GraphicsProfileRejectedEventArgs graphicsProfileRejectedEventArgs = null;
            for (int i = 0; i < graphicsProfiles.Length; i++)
            {
                var graphicsProfile = graphicsProfiles[i];

                try
                {
                    SetupGraphicsProfile(graphicsProfile);
                    // Clearing the args after a success means a profile that works does not raise
                    // GraphicsProfileRejected. It also means a later failure message never reports
                    // an earlier profile's reason.
                    graphicsProfileRejectedEventArgs = null;
                }
                catch (FeatureLevelsNotSupportedException ex) // feature level not supported - try next profile
                {
                    Log.Write(LogCategory.Warning, Id, "Graphics profile rejected because feature level is not supported");

                    graphicsProfileRejectedEventArgs = new GraphicsProfileRejectedEventArgs(graphicsProfile, GraphicsProfileRejectedReason.RequiredFeatureLevelNotSupported, ex);
                }
                catch (DeviceCreationException ex)
                {
                    Log.Write(LogCategory.Warning, Id, "Graphics profile rejected because of device creation error", ex);

                    graphicsProfileRejectedEventArgs = new GraphicsProfileRejectedEventArgs(graphicsProfile, GraphicsProfileRejectedReason.ExceptionWhenCreatingDevice, ex);
                }
                catch (Exception ex)
                {
                    Log.Write(LogCategory.Warning, Id, "Graphics profile rejected because of an error", ex);

                    graphicsProfileRejectedEventArgs = new GraphicsProfileRejectedEventArgs(graphicsProfile, GraphicsProfileRejectedReason.ExceptionWhenCreatingDevice, ex);
                }

                // After each attempt the initializing profile is cleared, so GetIsUsingWpf3D then
                // depends only on UsedGraphicsProfile.
                _initializingGraphicsProfile = null;

                if (UsedGraphicsProfile != null)
                {
                    OnDXSceneInitialized();

                    break;
                }
                else
                {
                    // Device creation failed for some reason
                    if (d3dHost != null)
                        DisposeD3DHost();

                    if (dxScene != null)
                    {
                        dxScene.Dispose();
                        dxScene = null;
                    }

                    if (dxDevice != null)
                    {
                        dxDevice.Dispose();
                        dxDevice = null;
                    }
                }

                // The event is raised after cleanup, once for each rejected profile and in list
                // order.
                if (graphicsProfileRejectedEventArgs != null)
                {
                    if (GraphicsProfileRejected != null)
                        GraphicsProfileRejected(this, graphicsProfileRejectedEventArgs);
                }
            }


            if (!IsSceneInitialized)
            {
                // With a single profile, the exception carries that profile's specific reason.
                // With several profiles, only a generic message is thrown. An empty array also
                // ends in the generic exception.
                if (graphicsProfiles.Length == 1 && graphicsProfileRejectedEventArgs != null)
                {
                    var errorMessage = "Cannot initialize DXView because the GraphicsProfile was rejected with the following reason: ";

                    if (graphicsProfileRejectedEventArgs.Exception != null)
                        errorMessage += graphicsProfileRejectedEventArgs.Exception.Message;
                    else
                        errorMessage += graphicsProfileRejectedEventArgs.RejectedReason.ToString();


                    throw new DXSceneInitializationException(errorMessage, graphicsProfileRejectedEventArgs.Exception);
                }

                throw new DXSceneInitializationException("Cannot initialize DXView because all GraphicsProfiles were rejected");
            }
        }


        /// <summary>
        /// This method returns a BitmapSource with the size of the rendered scene and with multisampling and supersampling as defined in UsedGraphicsProfile and DXScene.
        /// </summary>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXView is initialized</exception>
        /// <returns>BitmapSource</returns>
        public BitmapSource RenderToBitmap()
        {
            var usedGraphicsProfile = UsedGraphicsProfile;

            if (usedGraphicsProfile == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXView is initialized");

            // A view that has not been sized yet gives no bitmap instead of a zero-sized one.
            if (DXRenderPixelSize.Width == 0 || DXRenderPixelSize.Height == 0)
                return null;

            // The scene's current supersampling wins over the profile's value, because it reflects
            // what is actually in use.
            int supersamplingCount = dxScene != null ? dxScene.SupersamplingCount : usedGraphicsProfile.SupersamplingCount;
            return RenderToBitmap(DXRenderPixelSize.Width, DXRenderPixelSize.Height, usedGraphicsProfile.PreferedMultisampleCount, supersamplingCount);
        }

        /// <summary>
        /// Renders the current DXView content and returns it as BitmapSource.
        /// <para>
        /// When WPF 3D rendering is used, the WPF RenderTargetBitmap is used for creating the 2D image.
        /// </para>
        /// </summary>
        /// <param name="width">The width of the image in pixels.</param>
        /// <param name="height">The height of the image in pixels.</param>
        /// <param name="preferedMultisampling">-1 (or omitted) to use the DXScene's multisampling;
        /// 1 for Multisampling Size 1 (No MSAA);
        /// 4 for 4x MSAA;
        /// 8 for 8x MSAA or
        /// 16 for 16 MSAA.</param>
        /// <param name="supersamplingCount">Supersampling count (1, 4, 16 or 64).
        /// <para>
        /// 1 for Supersampling Size 1 (No supersampling);
        /// 4 for 2x2 supersampling;
        /// 16 for 4x4 supersampling or
        /// 64 for 8x8 supersampling.
        /// </para>
        /// </param>
        /// <param name="convertToNonPreMultipledAlpha">True to convert rendered image (with premultipled alpha) to an image with non-premultipled alpha.</param>
        /// <returns>BitmapSource</returns>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXView is initialized</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">supersamplingCount;supersamplingCount value can only be 1, 4, 16 or 64.</exception>
        public BitmapSource RenderToBitmap(int width, int height, int preferedMultisampling = -1, int supersamplingCount = 1, bool convertToNonPreMultipledAlpha = false)
        {
            return RenderToBitmap(width, height, preferedMultisampling, supersamplingCount, 96, 96, convertToNonPreMultipledAlpha);
        }

        /// <summary>
        /// Renders the current DXView content and returns it as BitmapSource.
        /// <para>
        /// When WPF 3D rendering is used, the WPF RenderTargetBitmap is used for creating the 2D image.
        /// </para>
        /// </summary>
        /// <param name="width">The width of the image in pixels.</param>
        /// <param name="height">The height of the image in pixels.</param>
        /// <param name="preferedMultisampling">-1 to use the DXScene's multisampling;
        /// 1 for Multisampling Size 1 (No MSAA);
        /// 4 for 4x MSAA;
        /// 8 for 8x MSAA or
        /// 16 for 16 MSAA.</param>
        /// <param name="dpiX">Image DpiX</param>
        /// <param name="dpiY">Image DpiY</param>
        /// <returns>BitmapSource with specified size</returns>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXView is initialized</exception>
        public BitmapSource RenderToBitmap(int width, int height, int preferedMultisampling, double dpiX, double dpiY)
        {
            return RenderToBitmap(width, height, preferedMultisampling, 1, dpiX, dpiY);
        }


        /// <summary>
        /// Renders the current DXView content and returns it as BitmapSource.
        /// <para>
        /// When WPF 3D rendering is used, the WPF RenderTargetBitmap is used for creating the 2D image.
        /// </para>
        /// </summary>
        /// <param name="width">The width of the image in pixels.</param>
        /// <param name="height">The height of the image in pixels.</param>
        /// <param name="preferedMultisampling">-1 to use the DXScene's multisampling;
        /// 1 for Multisampling Size 1 (No MSAA);
        /// 4 for 4x MSAA;
        /// 8 for 8x MSAA or
        /// 16 for 16 MSAA.</param>
        /// <param name="supersamplingCount">Supersampling count (1, 4, 16 or 64).
        /// <para>
        /// 1 for Supersampling Size 1 (No supersampling);
        /// 4 for 2x2 supersampling;
        /// 16 for 4x4 supersampling or
        /// 64 for 8x8 supersampling.
        /// </para>
        /// </param>
        /// <param name="dpiX">Image DpiX</param>
        /// <param name="dpiY">Image DpiY</param>
        /// <param name="convertToNonPreMultipledAlpha">True to convert rendered image (with premultipled alpha) to an image with non-premultipled alpha.</param>
        /// <returns>BitmapSource with specified size</returns>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXView is initialized</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">supersamplingCount;supersamplingCount value can only be 1, 4, 16 or 64.</exception>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXDevice is initialized</exception>
        public BitmapSource RenderToBitmap(int width, int height, int preferedMultisampling, int supersamplingCount, double dpiX, double dpiY, bool convertToNonPreMultipledAlpha = false)
        {
            var usedGraphicsProfile = UsedGraphicsProfile;

            if (usedGraphicsProfile == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXView is initialized");

            switch (supersamplingCount)
            {
                case 1:
                case 4:
                case 16:
                case 64:
                    break;

                default:
                    throw new System.ArgumentOutOfRangeException("supersamplingCount", "supersamplingCount value can only be 1, 4, 16 or 64.");
            }


            if (usedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
            {
                // With WPF 3D and no Viewport3D there is nothing to capture, so null is returned.
                if (rootViewport3D == null)
                    return null;

                var drawingVisual = new DrawingVisual();
                using (var dc = drawingVisual.RenderOpen())
                {
                    // The whole root border is drawn through a VisualBrush stretched to
                    // width×height. The result is not scaled by the DPI values, which only set the
                    // bitmap's DPI.
                    var visualBrush = new VisualBrush(rootBorder);
                    dc.DrawRectangle(visualBrush, null, new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(width, height)));
                }

                var bmp = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Default);
                bmp.Render(drawingVisual);

                return bmp;
            }

            
            var localDXScene = dxScene;
            if (localDXScene == null || localDXScene.DXDevice == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXDevice is initialized");

            // A negative request uses the scene's multisample count. If that is also negative, 4
            // is used.
            if (preferedMultisampling < 0)
            {
                preferedMultisampling = localDXScene.MultisampleCount;
                if (preferedMultisampling < 0)
                    preferedMultisampling = 4;
            }

            // 96 DPI maps to a scale of 1. For example, 192 DPI gives a scale of 2, so a requested
            // 800×600 becomes a 1600×1200 pixel bitmap.
            var dpiScaleX = (float)dpiX / 96f;
            var dpiScaleY = (float)dpiY / 96f;

            var prevDpiScaleX = localDXScene.DpiScaleX;
            var prevDpiScaleY = localDXScene.DpiScaleY;

            // The scene's DPI scale is changed only for this capture and restored at the end. If
            // RenderToBitmap throws, the temporary values remain on the scene.
            localDXScene.DpiScaleX = dpiScaleX;
            localDXScene.DpiScaleY = dpiScaleY;

            var actualWidth = (int)(width * dpiScaleX);
            var actualHeight = (int)(height * dpiScaleY);

            WriteableBitmap renderedBitmap;

            System.Windows.Media.PixelFormat? sourcePixelFormat;

            bool isNonPreMultipledAlphaPostProcessAdded;

            if (convertToNonPreMultipledAlpha)
            {
                sourcePixelFormat = PixelFormats.Bgra32;
                // Straight alpha needs the conversion post process and a Bgra32 target. Otherwise
                // the premultiplied output goes into Pbgra32.
                isNonPreMultipledAlphaPostProcessAdded = AddNonPreMultipledAlphaPostProcess();
            }
            else
            {
                sourcePixelFormat = PixelFormats.Pbgra32;
                isNonPreMultipledAlphaPostProcessAdded = false;
            }

            renderedBitmap = new WriteableBitmap(actualWidth, actualHeight, dpiX, dpiY, sourcePixelFormat.Value, null);

            localDXScene.RenderToBitmap(actualWidth, actualHeight, preferedMultisampling, supersamplingCount,
                delegate(object o, BackBufferReadyEventArgs args)
                {
                    // An empty viewport or buffer is logged and skipped, and the blank bitmap
                    // allocated above is still returned.
                    if (args.Width <= 0 || args.Height <= 0)
                    {
                        Log.Write(LogCategory.Error, Id, "Size of viewport for the mapped memory is not valid: width {0}; height: {1}", args.Width, args.Height);
                        return;
                    }

                    if (args.Data.SlicePitch < 1)
                    {
                        Log.Write(LogCategory.Error, Id, "Size of mapped memory buffer is not valid: bufferSize: {0}", args.Data.SlicePitch);
                        return;
                    }

                    // WritePixels on a WriteableBitmap works between Lock and Unlock. AddDirtyRect
                    // marks the area that WPF must refresh.
                    renderedBitmap.Lock();

                    var rect = new System.Windows.Int32Rect(0, 0, args.Width, args.Height);

                    renderedBitmap.WritePixels(rect, args.Data.DataPointer, args.Data.SlicePitch, args.Data.RowPitch);
                    renderedBitmap.AddDirtyRect(rect);

                    // Unlocking of the source will cause updating of the WPF image
                    renderedBitmap.Unlock();
                });


            // The post process is removed only if this call added it. One that was already in the
            // list stays.
            if (isNonPreMultipledAlphaPostProcessAdded)
                RemoveNonPreMultipledAlphaPostProcess();

            
            // Reset prev values
            localDXScene.DpiScaleX = prevDpiScaleX;
            localDXScene.DpiScaleY = prevDpiScaleY;

            return renderedBitmap;
        }


        /// <summary>
        /// This method renders a single frame from the scene into the specified WriteableBitmap.
        /// <para>
        /// This method cannot be used when WPF 3D rendering is used.
        /// </para>
        /// </summary>
        /// <param name="writeableBitmap">WriteableBitmap that will get the rendered image; its size and DPI define the size of the rendered image.</param>
        /// <param name="preferedMultisampling">-1 (or omitted) to use the DXScene's multisampling;
        /// 1 for Multisampling Size 1 (No MSAA);
        /// 4 for 4x MSAA;
        /// 8 for 8x MSAA or
        /// 16 for 16 MSAA.</param>
        /// <param name="supersamplingCount">Supersampling count (1, 4, 16 or 64).
        /// <para>
        /// 1 for Supersampling Size 1 (No supersampling);
        /// 4 for 2x2 supersampling;
        /// 16 for 4x4 supersampling or
        /// 64 for 8x8 supersampling.
        /// </para>
        /// </param>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXView is initialized</exception>
        /// <exception cref="DXEngineException">Cannot call RenderToBitmap before DXDevice is initialized</exception>
        /// <exception cref="System.ArgumentNullException">writeableBitmap</exception>
        public void RenderToBitmap(WriteableBitmap writeableBitmap, int preferedMultisampling = -1, int supersamplingCount = 1)
        {
            if (writeableBitmap == null)
                throw new ArgumentNullException("writeableBitmap");

            var usedGraphicsProfile = UsedGraphicsProfile;
            if (usedGraphicsProfile == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXView is initialized");

            if (usedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
                throw new DXEngineException("Cannot call RenderToBitmap that takes WriteableBitmap as parameter when WPF 3D rendering is used");

            var localDXScene = dxScene;
            if (localDXScene == null || localDXScene.DXDevice == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXDevice is initialized");

            if (preferedMultisampling < 0)
            {
                preferedMultisampling = localDXScene.MultisampleCount;
                if (preferedMultisampling < 0)
                    preferedMultisampling = 4;
            }

            var dpiScaleX = (float)writeableBitmap.DpiX / 96f;
            var dpiScaleY = (float)writeableBitmap.DpiY / 96f;

            var prevDpiScaleX = localDXScene.DpiScaleX;
            var prevDpiScaleY = localDXScene.DpiScaleY;

            localDXScene.DpiScaleX = dpiScaleX;
            localDXScene.DpiScaleY = dpiScaleY;

            bool isNonPreMultipledAlphaPostProcessAdded;
            // A Bgra32 target means straight alpha, so the conversion post process is added. Any
            // other format gets premultiplied data.
            if (writeableBitmap.Format == PixelFormats.Bgra32)
                isNonPreMultipledAlphaPostProcessAdded = AddNonPreMultipledAlphaPostProcess();
            else
                isNonPreMultipledAlphaPostProcessAdded = false;


            localDXScene.RenderToBitmap((int)writeableBitmap.Width, (int)writeableBitmap.Height,
                preferedMultisampling, supersamplingCount,
                delegate (object o, BackBufferReadyEventArgs args)
                {
                    if (args.Width <= 0 || args.Height <= 0)
                    {
                        Log.Write(LogCategory.Error, Id, "Size of viewport for the mapped memory is not valid: width {0}; height: {1}", args.Width, args.Height);
                        return;
                    }

                    if (args.Data.SlicePitch < 1)
                    {
                        Log.Write(LogCategory.Error, Id, "Size of mapped memory buffer is not valid: bufferSize: {0}", args.Data.SlicePitch);
                        return;
                    }

                    writeableBitmap.Lock();

                    var rect = new System.Windows.Int32Rect(0, 0, args.Width, args.Height);

                    writeableBitmap.WritePixels(rect, args.Data.DataPointer, args.Data.SlicePitch, args.Data.RowPitch);
                    writeableBitmap.AddDirtyRect(rect);

                    writeableBitmap.Unlock(); // Unlocking of the source will cause updating of the WPF image
                });


            if (isNonPreMultipledAlphaPostProcessAdded)
                RemoveNonPreMultipledAlphaPostProcess();

            
            localDXScene.DpiScaleX = prevDpiScaleX;
            localDXScene.DpiScaleY = prevDpiScaleY;
        }


        /// <summary>
        /// This method renders scene to memory. This memory is passed to renderedBitmapReadyCallback that can process the rendered data.
        /// </summary>
        /// <param name="renderedBitmapReadyCallback">delegate with DataBox parameter that contains pointer to rendered image</param>
        /// <param name="width">image width (when -1, the width of the DXScene is used)</param>
        /// <param name="height">image height (when -1, the height of the DXScene is used)</param>
        /// <param name="preferedMultisampling">prefered multi-sampling. When -1 is passed, then the multi-sampling is obtained from the current scene</param>
        /// <param name="supersamplingCount">image super-sampling value</param>
        /// <param name="dpiX">Image DpiX</param>
        /// <param name="dpiY">Image DpiY</param>
        /// <param name="convertToNonPreMultipledAlpha">True to convert rendered image (with premultipled alpha) to an image with non-premultipled alpha.</param>
        public void RenderToBitmap(RenderedBitmapReadyDelegate renderedBitmapReadyCallback,
            int width = -1, int height = -1, int preferedMultisampling = -1, int supersamplingCount = 1,
            double dpiX = 96, double dpiY = 96, bool convertToNonPreMultipledAlpha = false)
        {
            if (renderedBitmapReadyCallback == null)
                throw new ArgumentNullException("renderedBitmapReadyCallback");


            var usedGraphicsProfile = UsedGraphicsProfile;
            if (usedGraphicsProfile == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXView is initialized");

            if (usedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
                throw new DXEngineException("Cannot call RenderToBitmap that takes WriteableBitmap as parameter when WPF 3D rendering is used");

            var localDXScene = dxScene;
            if (localDXScene == null || localDXScene.DXDevice == null)
                throw new DXEngineException("Cannot call RenderToBitmap before DXDevice is initialized");

            // -1 (or any negative value) means the scene's current pixel size.
            if (width < 0)
                width = localDXScene.Width;

            if (height < 0)
                height = localDXScene.Height;

            if (preferedMultisampling < 0)
            {
                preferedMultisampling = localDXScene.MultisampleCount;
                if (preferedMultisampling < 0)
                    preferedMultisampling = 4;
            }

            var dpiScaleX = (float)dpiX / 96f;
            var dpiScaleY = (float)dpiY / 96f;

            var prevDpiScaleX = localDXScene.DpiScaleX;
            var prevDpiScaleY = localDXScene.DpiScaleY;

            localDXScene.DpiScaleX = dpiScaleX;
            localDXScene.DpiScaleY = dpiScaleY;

            bool isNonPreMultipledAlphaPostProcessAdded;
            if (convertToNonPreMultipledAlpha)
                isNonPreMultipledAlphaPostProcessAdded = AddNonPreMultipledAlphaPostProcess();
            else
                isNonPreMultipledAlphaPostProcessAdded = false;

            localDXScene.RenderToBitmap(width, height, preferedMultisampling, supersamplingCount,
                delegate(object o, BackBufferReadyEventArgs args)
                {
                    if (args.Width <= 0 || args.Height <= 0)
                    {
                        Log.Write(LogCategory.Error, Id, "Size of viewport for the mapped memory is not valid: width {0}; height: {1}", args.Width, args.Height);
                        return;
                    }

                    if (args.Data.SlicePitch < 1)
                    {
                        Log.Write(LogCategory.Error, Id, "Size of mapped memory buffer is not valid: bufferSize: {0}", args.Data.SlicePitch);
                        return;
                    }

                    // The callback gets the requested width and height, not args.Width and
                    // args.Height. The DataBox is only valid during this callback.
                    renderedBitmapReadyCallback(width, height, args.Data);
                });


            if (isNonPreMultipledAlphaPostProcessAdded)
                RemoveNonPreMultipledAlphaPostProcess();

            localDXScene.DpiScaleX = prevDpiScaleX;
            localDXScene.DpiScaleY = prevDpiScaleY;
        }

        /// <summary>
        /// DXView.RenderedBitmapReady delegate is used as parameter for DXView.RenderToBitmap method
        /// </summary>
        /// <param name="width">width of the rendered image</param>
        /// <param name="height">height of the rendered image</param>
        /// <param name="data">DataBox that contains pointer to mapped memory and row and slice pitch sizes</param>
        public delegate void RenderedBitmapReadyDelegate(int width, int height, SharpDX.DataBox data);

        /// <summary>
        /// Defines how the rendered image is presented in WPF.
        /// </summary>
        public enum PresentationTypes
        {
            /// <summary>
            /// The rendered image is shown with a DXImage control.
            /// </summary>
            DirectXImage = 0,

            /// <summary>
            /// The rendered image is shown with a D3DHost control (overlay window).
            /// </summary>
            DirectXOverlay = 1
        }


        /// <summary>
        /// Gets the scene's node for specified WPF object
        /// </summary>
        /// <param name="wpfObject">WPF object that is attached to DXEngine scene node</param>
        /// <returns>null when not found</returns>
        public SceneNode GetSceneNodeForWpfObject(object wpfObject)
        {
            // Lookups before initialization return null instead of throwing.
            if (!IsSceneInitialized || dxScene == null || dxScene.RootNode == null)
                return null;

            return GetSceneNodeForWpfObject(dxScene.RootNode, wpfObject);
        }


        private SceneNode GetSceneNodeForWpfObject(SceneNode checkNode, object wpfObject)
        {
            // The search is depth first and returns the first node that claims the object.
            foreach (var sceneNode in checkNode.ChildNodes)
            {
                var wpfSceneNode = sceneNode as IWpfObjectNode;
                if (wpfSceneNode != null && wpfSceneNode.IsMyWpfObject(wpfObject))
                    return sceneNode;

                if (sceneNode.ChildNodes.Count > 0)
                {
                    var result = GetSceneNodeForWpfObject(sceneNode, wpfObject);
                    if (result != null)
                        return result;
                }
            }

            return null;
        }


        private void SetupGraphicsProfile(GraphicsProfile graphicsProfile)
        {
            if (IsSceneInitialized)
                return;

            if (graphicsProfile == null)
                throw new ArgumentNullException("graphicsProfile", "graphicsProfile is null");

            // This is set before GetIsUsingWpf3D is called, so that check sees the driver type of
            // the profile being tried while UsedGraphicsProfile is still null.
            _initializingGraphicsProfile = graphicsProfile;

            if (GetIsUsingWpf3D())
            {
                SetupWpf3D();
                UsedGraphicsProfile = graphicsProfile;
                
                OnWpf3DRenderingInitialized();
            }
            else
            {
                CreateDXSceneDeviceAndScene(graphicsProfile);
                // UsedGraphicsProfile is set before the presenter is initialized because
                // SetupDirectX and other callees read it.
                UsedGraphicsProfile = graphicsProfile;

                try
                {
                    OnDXSceneDeviceCreated();

                    UpdateCamera();

                    if (PresentationType == PresentationTypes.DirectXImage)
                        InitializeD3DImage();
                    else if (PresentationType == PresentationTypes.DirectXOverlay)
                        InitializeD3DHost();

                    rootViewport3D = null; // Wpf 3D objects are not used
                }
                catch
                {
                    // This is reset on failure so that InitializeScene sees the profile as
                    // rejected and disposes the scene and device.
                    UsedGraphicsProfile = null;
                    throw;
                }
            }
        }

        private void DXScene_DXSceneDirty(DXScene.ChangeNotifications dxSceneChange)
        {
            // Any change notification whose set bits all fall inside this mask is ignored, and any
            // bit outside it triggers a render with forceRender true and forceUpdate false. A
            // value of 0 always returns here. This method is how a master pushes its frames into
            // child views.
            if (((int)dxSceneChange & ~(int)(DXScene.ChangeNotifications.CameraChanged | DXScene.ChangeNotifications.SizeChanged | DXScene.ChangeNotifications.RenderToBitmap)) == 0)
                return;

            RenderScene(true, false);
        }

        /// <summary>
        /// Called when the master DXView is initialized.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        protected internal virtual void MasterDXViewOnDXSceneInitialized(object sender, EventArgs e)
        {
            if (masterDXView == null)
                return;

            masterDXView.DXSceneInitialized -= MasterDXViewOnDXSceneInitialized;

            // The master's device is taken before DisplayScene, so the child scene is created on
            // the same device.
            if (masterDXView.DXScene != null)
                dxDevice = masterDXView.DXScene.DXDevice;

            DisplayScene();
        }

        /// <summary>
        /// Method that is called when the SceneRendered event is raised
        /// </summary>
        protected void OnSceneRendered()
        {
            if (SceneRendered != null)
                SceneRendered(this, null);
        }


        /// <summary>
        /// UpdateCamera updates the aspect ratio and notifies the DXScene about the camera change.
        /// </summary>
        protected virtual void UpdateCamera()
        {
            // This is skipped until WPF has initialized the element.
            if (!IsInitialized)
                return;

            if (dxScene != null)
            {
                UpdateAspectRatio(dxScene.Width, dxScene.Height);

                dxScene.NotifyChange(DXScene.ChangeNotifications.CameraChanged);
            }
        }


        // Private Event Handlers

        private void SubscribeSceneRendering()
        {
            // In design time only WPF 3D is used, and no per-frame handler is attached.
            if (IsDesignTime())
                return;

            // This flag keeps the handler attached at most once, so a frame is not processed
            // twice.
            if (!_isRegisteredForCompositionRendering)
            {
                System.Windows.Media.CompositionTarget.Rendering += CompositionTargetRendering;
                _isRegisteredForCompositionRendering = true;
            }
        }


        private void UnsubscribeSceneRendering()
        {
            if (_isRegisteredForCompositionRendering)
            {
                System.Windows.Media.CompositionTarget.Rendering -= CompositionTargetRendering;
                _isRegisteredForCompositionRendering = false;
            }
        }

        private void CompositionTargetRendering(object sender, EventArgs e)
        {
            var renderingArgs = (System.Windows.Media.RenderingEventArgs)e;

            // if same as last rendering -> return
            if (_lastRenderingTime == renderingArgs.RenderingTime || isInitializing)
                return;

            try
            {
                if (IsAutomaticallyUpdatingDXScene)
                    Update();

                if (_forceD3DHostPositionAndSize)
                {
                    UpdateD3DHostPositionAndSize(_d3DHostWidth, _d3DHostHeight);
                    _forceD3DHostPositionAndSize = false;
                }
            }
            catch (DXEngineException)
            {
                // DXEngineException is passed to the caller. Every other exception from Update is
                // logged and swallowed so that one bad frame does not stop the rendering loop.
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Write(LogCategory.Error, "Unhandled exception in Update: " + ex.Message, ex);
                }
                catch { }
            }

            try
            {
                RenderScene(false);
            }
            catch (DXEngineException)
            {
                throw;
            }
            catch (SharpDXException dxEx)
            {
                // A lost or reset device is handed to the scene's device-removed handling, and the
                // frame ends there. The time is not recorded, so the next Rendering event tries
                // again.
                if (DXScene != null && (dxEx.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || dxEx.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset))
                {
                    DXScene.HandleDeviceRemoved("Device removed in RenderScene", dxEx);
                    return;
                }

                try
                {
                    Log.Write(LogCategory.Error, "Unhandled SharpDXException in RenderScene: " + dxEx.Message, dxEx);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Write(LogCategory.Error, "Unhandled exception in RenderScene: " + ex.Message, ex);
                }
                catch { }
            }

            // The time is recorded only after the update and render steps. When a
            // DXEngineException is rethrown above, this line is not reached, so the next Rendering
            // event for the same frame tries again.
            _lastRenderingTime = renderingArgs.RenderingTime;
        }


        /// <summary>
        /// Method that is called when the SceneUpdating event is raised
        /// </summary>
        protected virtual void OnSceneUpdating()
        {
            if (SceneUpdating != null)
                SceneUpdating(this, null);
        }


        /// <summary>
        /// Refresh calls Update and then RenderScene with forceRender and forceUpdate parameters set to true.
        /// </summary>
        /// <seealso cref="DXScene.Update"/>
        public void Refresh()
        {
            Update();
            RenderScene(true, true);
        }

        /// <summary>
        /// Update method raises the SceneUpdating event, updates the content and updates the DXScene.
        /// </summary>
        public void Update()
        {
            if (IsDisposed)
                throw new InvalidOperationException("Cannot call Update on a disposed DXViewportView object");

            try
            {
                OnSceneUpdating();

                if (PresentationType == PresentationTypes.DirectXOverlay || PresentationType == PresentationTypes.DirectXImage)
                    UpdateContentForDirectX();

                if (dxScene != null)
                    dxScene.Update();

                if (SceneUpdatedInternal != null)
                    SceneUpdatedInternal(this, null);
            }
            catch (SharpDXException dxEx)
            {
                // On this path only SharpDX errors are handled. Any other exception propagates.
                if (DXScene != null && (dxEx.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || dxEx.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset))
                    DXScene.HandleDeviceRemoved("Device removed in Update", dxEx);
                else
                    try
                    {
                        Log.Write(LogCategory.Error, string.Format("Unhandled SharpDXException (ResultCode: {0}) in Update: {1}", dxEx.ResultCode, dxEx.Message), dxEx);
                    }
                    catch { }
            }
        }



        /// <summary>
        /// RenderScene renders the scene. It is called automatically for each frame; it can be also called manually.
        /// </summary>
        /// <param name="forceUpdate">
        /// Force rendering and updating even if the scene has no changes
        /// </param>
        public void RenderScene(bool forceUpdate = false)
        {
            RenderScene(forceUpdate, forceUpdate);
        }

        /// <summary>
        /// RenderScene renders the scene. It is called automatically for each frame; it can be also called manually.
        /// </summary>
        /// <param name="forceRender">
        /// Force rendering operation even if the scene has no changes
        /// </param>
        /// <param name="forceUpdate">
        /// Force updating the scene before rendering
        /// </param>
        public void RenderScene(bool forceRender, bool forceUpdate)
        {
            // No rendering happens during initialization or in the designer.
            if (isInitializing || IsDesignTime())
                return;

            if ((
                PresentationType == PresentationTypes.DirectXOverlay
                && this.d3dHost != null
                && this.d3dHost.IsInitiallyPainted)
                ||
                PresentationType == PresentationTypes.DirectXImage)
            {
                if (dxScene != null)
                {
                    bool isRendered;

                    // A child view's scene is rendered by the master scene, so the child uses the
                    // master's rendering steps or its own as set up when the child scene was
                    // created. forceUpdate is always false on this path.
                    if (masterDXView != null && masterDXView.dxScene != null)
                        isRendered = masterDXView.dxScene.RenderScene(dxScene, forceRender, false);
                    else
                        isRendered = dxScene.RenderScene(forceRender, forceUpdate);

                    if (!isRendered)
                        return;

                    // The D3DImage must be invalidated for WPF to show the new frame. A DXImage
                    // that is not loaded and has no staging back buffer also takes this branch. In
                    // overlay mode the one-shot timer is restarted instead.
                    if (dxImage != null && (dxImage.IsUsingD3DImage || (!dxImage.IsLoaded && dxScene.StagingBackBuffer == null)))
                    {
                        // While the scene waits in the background until rendering completes, the
                        // invalidation comes from DXSceneOnAllRenderingFinished. Invalidating here
                        // as well would show a frame before the GPU has finished it.
                        if (!dxScene.IsCurrentlyWaitingUntilRendered)
                            dxImage.InvalidateD3DImage();
                    }
                    else if (d3dHost != null && _d3dHost_forceRenderingTimer != null)
                    {
                        _d3dHost_forceRenderingTimer.Start();
                    }

                    OnSceneRendered();

                    if (_childDXViews == null)
                        return;

                    // Each child gets the master's render reason, so a child renders only when
                    // that reason has bits outside the DXScene_DXSceneDirty mask.
                    for (int i = 0; i < _childDXViews.Count; i++)
                        _childDXViews[i].DXScene_DXSceneDirty(dxScene.RenderingContext.RenderReason);

                    return;
                }
            }

            // With WPF 3D, WPF draws the Viewport3D itself, so only the SceneRendered event is
            // raised.
            if (UsedGraphicsProfile != null && UsedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
                OnSceneRendered();
        }



        /// <summary>
        /// SetObjectNames method can be used to define names for 3D objects.
        /// </summary>
        /// <param name="objectNames">dictionary that defines objects and their names</param>
        public void SetObjectNames(Dictionary<object, String> objectNames)
        {
            if (objectNames == null)
                throw new ArgumentNullException("objectNames");

            if (this.DXScene != null || (this.DXScene != null && this.DXScene.RootNode != null))
                throw new Exception("SetObjectNames must be called before the RootNode is created - for example in the constructor of the object that defines the DXView");

            ObjectNames = objectNames;
        }

        /// <summary>
        /// SetObjectNames method can be used to define names for 3D objects.
        /// </summary>
        /// <param name="namedObjects">dictionary in reverse order then in the other SetObjectNames method (first name than the object)</param>
        public void SetObjectNames(Dictionary<String, object> namedObjects)
        {
            if (namedObjects == null)
                throw new ArgumentNullException("namedObjects");

            if (this.DXScene != null || (this.DXScene != null && this.DXScene.RootNode != null))
                throw new Exception("SetObjectNames must be called before the RootNode is created - for example in the constructor of the object that defines the DXView");

            // reverse the dictionary
            ObjectNames = namedObjects.ToDictionary(keyValue => keyValue.Value, keyValue => keyValue.Key);
        }



        /// <summary>
        /// Read names of 3D objects from the fields of the parent object and set them to the ObjectNames.
        /// <para>This method should be called before the DXView.InitializeScene.</para>
        /// </summary>
        /// <param name="parentObject">a parent object of 3D element (for example Window, Viewport3D, DXViewportView, but not a 3D element)</param>
        /// <exception cref="System.ArgumentNullException">parentElement is null</exception>
        public void CreateObjectNames(object parentObject)
        {
            if (parentObject == null)
                throw new ArgumentNullException("parentObject");

            var objectNames = Collect3DObjectNames(parentObject);

            this.SetObjectNames(objectNames);
        }

        /// <summary>
        /// Collects and returns dictionary that contains all 3D objects that are defined in parentObject with their field names
        /// </summary>
        /// <param name="parentObject">parent object</param>
        /// <returns>dictionary with all instances of Visual3D and Model3D classes that are defined in parentElement</returns>
        public static Dictionary<object, string> Collect3DObjectNames(object parentObject)
        {
            // Only internal fields are collected, as IsAssembly selects them. Private, public and
            // static fields are ignored.
            IEnumerable<System.Reflection.FieldInfo> instances = parentObject.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                         .Where(a => a.IsAssembly);

            var names = new Dictionary<object, string>();
            foreach (var instance in instances)
            {
                var type = instance.FieldType;

                // Ignore 2D objects
                if (type.IsSubclassOf(typeof(FrameworkElement)))
                    continue;


                if (type.IsSubclassOf(typeof(System.Windows.Media.Media3D.Visual3D))
                    || type.IsSubclassOf(typeof(System.Windows.Media.Media3D.Model3D)))
                {
                    try
                    {
                        var instanceValue = instance.GetValue(parentObject);

                        // Add throws on a duplicate object, and the empty catch keeps the first
                        // name for that object.
                        if (instanceValue != null)
                            names.Add(instanceValue, instance.Name);
                    }
                    catch { }
                }
            }

            return names;
        }


        private void HandleSupportForLine3DFactory()
        {
            // This static flag makes the reflection run at most once per process. It is set only
            // when the code before it does not throw.
            if (_isSettingUpLine3DFactory || IsDesignTime())
                return;

            try
            {
                // The type is looked up by name, and a missing assembly gives null, so nothing is
                // set.
                Type line3DFactoryType = Type.GetType("Elvozo.Models.Line3DFactory, Elvozo.PowerToys");
                if (line3DFactoryType != null)
                {
                    System.Reflection.FieldInfo writeLineInfoTagFieldInfo = line3DFactoryType.GetField("WriteLineInfoTag");
                    if (writeLineInfoTagFieldInfo != null)
                        writeLineInfoTagFieldInfo.SetValue(null, true);
                }

                _isSettingUpLine3DFactory = true;
            }
            catch (Exception ex)
            {
                Log.Write(LogCategory.Error, "Error SetWriteLineInfoTagInLine3DFactory", ex);
            }
        }

        // Checks if there is already a post process to convert image to non-premulitiled alpha result and adds it when not.
        // Returns true when ToNonPremultipliedAlphaPostProcess was added and false it was already a post process in the post processes list.
        private bool AddNonPreMultipledAlphaPostProcess()
        {
            bool isAdded = false;
            bool hasToNonPreMultipliedAlpha = false;

            // First check if ToNonPremultipliedAlphaPostProcess is already added
            for (int i = 0; i < dxScene.PostProcesses.Count; i++)
            {
                var postProcess = dxScene.PostProcesses[i];
                if (postProcess is ToNonPremultipliedAlphaPostProcess)
                {
                    hasToNonPreMultipliedAlpha = true;
                    break;
                }
            }

            if (!hasToNonPreMultipliedAlpha)
            {
                // A single instance is reused across captures and disposed together with the view.
                if (_toNonPremultipliedAlphaPostProcess == null)
                    _toNonPremultipliedAlphaPostProcess = new ToNonPremultipliedAlphaPostProcess();

                dxScene.PostProcesses.Add(_toNonPremultipliedAlphaPostProcess);

                isAdded = true;
            }

            return isAdded;
        }

        // Removes the ToNonPremultipliedAlphaPostProcess if it is added to the scene
        private void RemoveNonPreMultipledAlphaPostProcess()
        {
            if (_toNonPremultipliedAlphaPostProcess != null && dxScene.PostProcesses.Contains(_toNonPremultipliedAlphaPostProcess))
                dxScene.PostProcesses.Remove(_toNonPremultipliedAlphaPostProcess);
        }

        #region Overrides

        /// <summary>
        /// Starts the initialization process for this element.
        /// </summary>
        public override void BeginInit()
        {
            // BeginInit and EndInit must be strictly paired, without nesting.
            if (isInitializing)
                throw new InvalidOperationException("Cannot have nested BeginInit calls on the same instance.");

            isInitializing = true;
            base.BeginInit();
        }


        /// <summary>
        /// Signals the object that initialization is complete.
        /// </summary>
        public override void EndInit()
        {
            if (!isInitializing)
                throw new InvalidOperationException("Must call BeginInit before EndInit.");

            isInitializing = false;

            // WPF 3D content is built only once initialization finishes.
            if (GetIsUsingWpf3D())
                UpdateContentForWpf3D();

            base.EndInit();
        }

        /// <summary>
        /// Tests if we are in design time or in order words in Visual Studio
        /// </summary>
        /// <returns></returns>
        protected bool IsDesignTime()
        {
            // The cache is static, so the first instance decides design mode for all instances.
            if (!_isDesignTime.HasValue)
                _isDesignTime = System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);

            return _isDesignTime.Value;
        }
        private static bool? _isDesignTime;


        /// <summary>
        /// Returns true when WPF 3D rendering is used (in design time or when the used or initializing GraphicsProfile uses Wpf3D driver type).
        /// </summary>
        /// <returns></returns>
        protected bool GetIsUsingWpf3D()
        {
            // Design time always uses WPF 3D.
            if (IsDesignTime())
                return true;

            if (UsedGraphicsProfile != null)
                return UsedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D;

            return _initializingGraphicsProfile != null && _initializingGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D;
        }

        /// <summary> 
        /// Template method. 
        /// </summary> 
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            // Delegate measure to border 
            rootBorder.Measure(availableSize);
            return rootBorder.DesiredSize;
        }

        /// <summary> 
        /// Template method. 
        /// </summary> 
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            // The client size is compared in device pixels. For example, 400.5 units at scale 1.5
            // gives 600.75, which becomes 601.
            var clientWindowWidth = System.Convert.ToInt32(finalSize.Width * DpiScaleX);
            var clientWindowHeight = System.Convert.ToInt32(finalSize.Height * DpiScaleY);

            // Delegate layout to border. 
            rootBorder.Arrange(new System.Windows.Rect(0.0, 0.0, finalSize.Width, finalSize.Height));

            //If size just changed, avoid beating with rendering surface resizing 
            if (d3dHost != null)
            {
                // When the arranged size differs from the host window, the next forced paint is
                // skipped. This stops the surface from being painted at the old size while a
                // resize is on its way.
                if (d3dHost.ClientWindowSize.Width != clientWindowWidth || d3dHost.ClientWindowSize.Height != clientWindowHeight)
                    _ignoreForcePainting = true;
            }

            return finalSize;
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.UIElement.RenderSizeChanged" /> event, using the specified information as part of the eventual event data.
        /// </summary>
        /// <param name="sizeInfo">Details of the old and new size involved in the change.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (!IsSceneInitialized || IsDesignTime())
                return;

            // Zero or NaN sizes occur while collapsed or during layout. Resizing to them would
            // give an empty back buffer.
            if (sizeInfo.NewSize.Width == 0.0 || double.IsNaN(sizeInfo.NewSize.Width) || sizeInfo.NewSize.Height == 0.0 || double.IsNaN(sizeInfo.NewSize.Height))
                return;

            try
            {
                if (dxScene != null)
                {
                    var newWidth = sizeInfo.NewSize.Width;
                    var newHeight = sizeInfo.NewSize.Height;

                    // This converts WPF units to pixels. For example, 640 units at a DPI scale of
                    // 1.25 gives 800 pixels.
                    var actualWidth = Convert.ToInt32(dxScene.DpiScaleX * newWidth);
                    var actualHeight = Convert.ToInt32(dxScene.DpiScaleY * newHeight);
                    
                    // The view got a size before the scene had buffers, so the buffers are created
                    // here instead of resized.
                    if (!dxScene.IsInitialized)
                    {
                        // the scene was not initialized yet but the DXView already has a size
                        switch (PresentationType)
                        {
                            case PresentationTypes.DirectXImage:
                                dxScene.InitializeBackBuffer(actualWidth, actualHeight, UsedGraphicsProfile.PreferedMultisampleCount, UsedGraphicsProfile.SupersamplingCount, (float)DpiScaleX, (float)DpiScaleY);

                                if (this.dxImage != null)
                                    this.dxImage.InitializeImageSize(newWidth, newHeight, -1, -1);
                                break;

                            case PresentationTypes.DirectXOverlay:
                                // The swap chain needs the host window handle. Until it exists,
                                // _d3dHost_HandleCreated creates it.
                                if (this.d3dHost != null && this.d3dHost.Handle != IntPtr.Zero)
                                {
                                    dxScene.InitializeSwapChain(this.d3dHost.Handle, actualWidth, actualHeight, UsedGraphicsProfile.PreferedMultisampleCount, UsedGraphicsProfile.SupersamplingCount, (float)DpiScaleX, (float)DpiScaleY);

                                    if (this.d3dHost != null)
                                    {
                                        this.d3dHost.Width = newWidth;
                                        this.d3dHost.Height = newHeight;
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        // For a scene with buffers only the aspect ratio and the presenter size
                        // change, and the buffers follow through the presenter.
                        UpdateAspectRatio(actualWidth, actualHeight);

                        UpdateD3DHostPositionAndSize(newWidth, newHeight);
                    }
                }
                
                DXView_SizeChanged(sizeInfo.NewSize.Width, sizeInfo.NewSize.Height);

                OnDXRenderSizeChanged();
            }
            catch (SharpDXException dxEx)
            {
                if (DXScene != null && (dxEx.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || dxEx.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset))
                    DXScene.HandleDeviceRemoved("Device removed in DXView.Resize", dxEx);
                else
                {
                    try
                    {
                        Log.Write(LogCategory.Error, string.Format("Unhandled SharpDXException (ResultCode: {0}) in DXView.Resize: {1}", dxEx.ResultCode, dxEx.Message), dxEx);
                    }
                    catch { }
                }
            }
        }

        internal virtual void DXView_SizeChanged(double actualWidth, double actualHeight)
        {
            if (rootViewport3D != null)
            {
                rootViewport3D.Width = actualWidth;
                rootViewport3D.Height = actualHeight;
            }
        }

        /// <summary>
        /// Updates field _aspectRatio and also sets the Camera.AspectRatio on DXScene camera.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        protected virtual void UpdateAspectRatio(float width, float height)
        {
            // Non-positive sizes are ignored to avoid dividing by zero. For example, 1600×900
            // gives about 1.778.
            if (width <= 0 || height <= 0)
                return;

            _aspectRatio = width / height;

            if (this.DXScene != null && this.DXScene.Camera != null)
                this.DXScene.Camera.AspectRatio = _aspectRatio;
        }


        /// <summary>
        /// Gets the number of visual child elements within this element.
        /// </summary>
        protected override int VisualChildrenCount
        {
            // The root border is the only visual child. It is added in the constructor.
            get { return 1; }
        }

        /// <summary>
        /// Overrides System.Windows.Media.Visual.GetVisualChild(System.Int32), and  returns a child at the specified index from a collection of child elements.
        /// </summary>
        /// <param name="index">The zero-based index of the requested child element in the collection.</param>
        /// <returns></returns>
        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException("index");


            return rootBorder;
        }

        /// <summary>
        /// LogUserMessage is obsolete, use the Log.Write method
        /// </summary>
        /// <param name="message">message to write to log file</param>
        public void LogUserMessage(string message)
        {
        }

        /// <summary>
        /// GetRenderingStepsDumpString returns string that contains all rendering steps.
        /// </summary>
        /// <returns>string with rendering steps</returns>
        public string GetRenderingStepsDumpString()
        {
            var sb = new System.Text.StringBuilder();

            // The master header is written only when there are children.
            if (ChildDXViews != null && ChildDXViews.Count > 0)
                sb.AppendFormat("Master DXView{0} RenderingSteps:\r\n", string.IsNullOrEmpty(Name) ? "" : " '" + Name + "'");

            foreach (var renderingStep in DXScene.RenderingSteps)
            {
                sb.AppendLine(renderingStep.ToString());
            }

            if (ChildDXViews != null && ChildDXViews.Count > 0)
            {
                sb.Append("\r\nChild DXViews:\r\n");
                for (int i = 0; i < ChildDXViews.Count; i++)
                {
                    var childDXView = ChildDXViews[i];

                    // The same collection reference means the child shares the master's rendering
                    // steps.
                    if (childDXView.DXScene.RenderingSteps == DXScene.RenderingSteps)
                    {
                        sb.AppendFormat("[{0}]{1} uses master RenderingSteps\r\n", i, string.IsNullOrEmpty(childDXView.Name) ? "" : " '" + childDXView.Name + "'");
                    }
                    else
                    {
                        sb.AppendFormat("[{0}]{1} RenderingSteps:\r\n", i, string.IsNullOrEmpty(childDXView.Name) ? "" : " '" + childDXView.Name + "'");

                        foreach (var renderingStep in childDXView.DXScene.RenderingSteps)
                        {
                            sb.AppendLine(renderingStep.ToString());
                        }

                        sb.AppendLine();
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// DumpRenderingSteps method writes the rendering steps dump string to the debug output.
        /// </summary>
        public void DumpRenderingSteps()
        {
            System.Diagnostics.Debug.WriteLine(GetRenderingStepsDumpString());
        }

        private void HandleChildDXViewDispose(DXView childDXView)
        {
            if (childDXView == null)
                throw new ArgumentNullException("childDXView");

            if (_childDXViews == null || !_childDXViews.Contains(childDXView))
                return;

            _childDXViews.Remove(childDXView);

            // An empty list is replaced by null because Dispose and other checks treat null as "no
            // children".
            if (_childDXViews.Count == 0)
                _childDXViews = null;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose method releases all used resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        #region Dispose
        /// <summary>
        /// Our Dispose method releases all DirectX as well as WPF resources.
        /// </summary>
        /// <param name="disposing">
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    // A master must outlive its children, because they render through its scene.
                    // The children must be disposed first.
                    if (_childDXViews != null)
                        throw new DXEngineException("Dispose master DXView before child DXViews are disposed is not allowed (dispose child DXViews first)");

                    // Rendering is unsubscribed first so that no frame runs on half-released
                    // resources.
                    UnsubscribeSceneRendering();

                    var handler = Disposing;
                    if (handler != null)
                        handler(this, EventArgs.Empty);

                    DisposeD3DHost();
                    DisposeDXImage();

                    if (_toNonPremultipliedAlphaPostProcess != null)
                    {
                        _toNonPremultipliedAlphaPostProcess.Dispose();
                        _toNonPremultipliedAlphaPostProcess = null;
                    }

                    var disposables = _disposeList;
                    if (disposables != null)
                    {
                        disposables.Dispose();
                        _disposeList = null;
                    }

                    // Only the scene and device that this view created are disposed. Ones passed
                    // to a constructor or shared from a master are left to their owner.
                    if (_isDXSceneOwner && dxScene != null)
                    {
                        dxScene.Dispose();
                        dxScene = null;
                    }

                    if (_isDXDeviceOwner && dxDevice != null)
                    {
                        if (!dxDevice.IsAnyDXSceneRegistered())
                        {
                            dxDevice.Dispose();
                            dxDevice = null;
                        }
                    }


                    UsedGraphicsProfile = null;


                    // This removes the view from the master's list. When the list becomes empty it
                    // is set to null, which then allows the master to be disposed.
                    if (masterDXView != null)
                    {
                        masterDXView.HandleChildDXViewDispose(this);
                        masterDXView = null;
                    }
                }
            }
            finally
            {
                // IsDisposed is set even when an exception leaves the block above.
                IsDisposed = true;
            }
        }

        #endregion

        #region Direct3D Part of DXView

        #region Properties

        /// <summary>
        /// Gets DXImage WPF control that shows the image rendered by DirectX
        /// </summary>
        public DXImage DXImage 
        {
            get { return dxImage; }
        }

        /// <summary>
        /// Gets D3DHost WPF control that hosts the DirectX rendering surface
        /// </summary>
        public D3DHost D3DHost
        {
            get { return d3dHost; }
        }
        #endregion

        #region Protected methods


        // Initilizes rendering of Direct3D to D3DHost WPF control
        private void InitializeD3DHost()
        {
            SetupDirectX();

            if (d3dHost == null)
            {
                double width, height;
                bool isSizeOK = LayoutHelper.GetRenderSize(this, out width, out height);

                d3dHost = new D3DHost();
                d3dHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                d3dHost.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

                if (isSizeOK)
                {
                    d3dHost.Width = width;
                    d3dHost.Height = height;

                    UpdateAspectRatio((float)width, (float)height);

                    _d3DHostWidth = width;
                    _d3DHostHeight = height;
                }

                d3dHost.HandleCreated += _d3dHost_HandleCreated;
                d3dHost.Painting += _d3dHost_Painting;
                d3dHost.SizeChanging += _d3dHost_SizeChanging;
            }

            // The timer fires 15 ms after the last render at Background priority. The tick stops
            // it, so each render yields at most one InvalidateVisual.
            _d3dHost_forceRenderingTimer = new System.Windows.Threading.DispatcherTimer(
                                                                TimeSpan.FromMilliseconds(15),
                                                                System.Windows.Threading.DispatcherPriority.Background,
                                                                _d3dHost_forceRenderingTimer_Tick,
                                                                this.Dispatcher);

            // A transparent background is set before the host becomes the child.
            rootBorder.Background = Brushes.Transparent;
            rootBorder.Child = d3dHost;

            // Only one presenter is kept, so any DXImage is disposed.
            DisposeDXImage();
        }

        private void InitializeD3DImage()
        {
            // The image path renders into a back buffer. A scene that already has a swap chain is
            // rejected.
            if (dxScene.IsSwapChainCreated)
            {
                var exception = new Exception("SwapChain should not be created for D3DImage!");
                Log.Write(LogCategory.Error, exception.Message);
                throw exception;
            }

            SetupDirectX();

            double width, height;
            bool isSizeOK = LayoutHelper.GetRenderSize(this, out width, out height);

            double actualDpiScaleX, actualDpiScaleY;
            GetActualDpiScale(out actualDpiScaleX, out actualDpiScaleY);

            int supersamplingCount;

            if (!dxScene.IsInitialized)
            {
                int prefferedMultisampleCount;

                if (_initializingGraphicsProfile == null)
                {
                    Log.Write(LogCategory.Warning, Id, "_initializingGraphicsProfile is null in InitializeD3DImage");

                    // Without a profile the back buffer is created with multisample count 0 and
                    // supersampling 1.
                    prefferedMultisampleCount = 0;
                    supersamplingCount = 1;
                }
                else
                {
                    prefferedMultisampleCount = _initializingGraphicsProfile.PreferedMultisampleCount;
                    supersamplingCount = _initializingGraphicsProfile.SupersamplingCount;
                }

                dxScene.InitializeBackBuffer((int)(width * actualDpiScaleX),
                                             (int)(height * actualDpiScaleY),
                                             prefferedMultisampleCount,
                                             supersamplingCount,
                                             (float)DpiScaleX,
                                             (float)DpiScaleY);
            }
            else
            {
                supersamplingCount = dxScene.SupersamplingCount;
            }

            // An unexpected supersampling count is logged and treated as 1.
            switch (supersamplingCount)
            {
                case 1:
                case 4:
                case 16:
                case 64:
                    break;

                default:
                    Log.Write(LogCategory.Error, "supersamplingCount is not valid: {0}", supersamplingCount.ToString());
                    supersamplingCount = 1;
                    break;
            }

            double actualImageWidth, actualImageHeight;
            if (dxScene.Width != 0 && dxScene.Height != 0)
            {
                actualImageWidth = dxScene.Width;
                actualImageHeight = dxScene.Height;

                var supersamplingFactor = dxScene.SupersamplingFactor;

                // This converts back buffer pixels to WPF units. For example, with a width of
                // 2400, a DPI scale of 1.5 and a supersampling factor of 2, the image width is
                // 2400/(1.5×2)=800.
                actualImageWidth = actualImageWidth / (actualDpiScaleX * supersamplingFactor);
                actualImageHeight = actualImageHeight / (actualDpiScaleY * supersamplingFactor);
            }
            else if (isSizeOK)
            {
                actualImageWidth = width;
                actualImageHeight = height;
            }
            else
            {
                actualImageWidth = actualImageHeight = 0;
            }

            if (dxImage == null)
            {
                dxImage = new DXImage();
                dxImage.DefaultSystemAdapterChangedAction = OnDefaultSystemAdapterChanged;
            }

            dxImage.SetDpiScale(actualDpiScaleX, actualDpiScaleY);

            // Width and height are set only when they are positive. A zero size keeps the DXImage
            // on automatic layout until OnRenderSizeChanged provides one.
            if (actualImageWidth > 0)
                dxImage.Width = actualImageWidth;

            if (actualImageHeight > 0)
                dxImage.Height = actualImageHeight;

            if (dxScene.IsInitialized && !dxImage.IsDXSceneInitialized)
                dxImage.InitializeDXScene(dxScene);

            // The subscription is set up only now because it needs dxImage to exist.
            if (IsWaitingInBackgroundUntilRendered)
                SetupBackgroundWaitingSubscribeMethod();
            else
                ClearBackgroundWaitingSubscribeMethod();


            rootBorder.Background = null;
            rootBorder.Child = dxImage;

            if (isSizeOK)
            {
                _d3DHostWidth = (int)actualImageWidth;
                _d3DHostHeight = (int)actualImageHeight;
            }

            // Only one presenter is kept, so switching to the image removes any overlay host.
            DisposeD3DHost();

            if (isSizeOK)
                UpdateAspectRatio((float)actualImageWidth, (float)actualImageHeight);

            OnDXRenderSizeChanged();

            // The root node is created after the back buffer and size exist.
            InitializeRootNode();

            if (IsVisible)
                SubscribeSceneRendering();
        }

        private void SetupBackgroundWaitingSubscribeMethod()
        {
            // Background waiting is not used with the Warp driver and needs an existing scene,
            // device and DXImage.
            if (dxScene == null || dxDevice == null || dxImage == null || dxDevice.Configuration.DriverType == DriverType.Warp)
                return;

            dxScene.SetupWaitingInBackgroundUntilRendered(DXSceneOnAllRenderingFinished);
        }

        // This method is called in a background thread, so Dispatcher is used to invalidate the image in the main thread
        private void DXSceneOnAllRenderingFinished()
        {
            if (dxScene == null)
                return;

            var initializeRenderingStep = dxScene.DefaultInitializeRenderingStep;
            // A child without its own initialize step uses the master's.
            if (initializeRenderingStep == null && dxScene.MasterDXScene != null)
                initializeRenderingStep = dxScene.MasterDXScene.DefaultInitializeRenderingStep;

            // When that step already waits until rendering is complete, no extra invalidation is
            // needed.
            if (initializeRenderingStep != null && initializeRenderingStep.IsWaitingUntilRenderingComplete)
                return;

            // The delegate is created once to avoid an allocation on every frame.
            if (_invalidateD3DImageAction == null)
                _invalidateD3DImageAction = InvalidateD3DImageAction;

            // Invoke blocks the background thread until the UI thread has run the action.
            this.Dispatcher.Invoke(_invalidateD3DImageAction);
        }


        private void InvalidateD3DImageAction()
        {
            // Check again if we are using D3DImage and that _isWaitingInBackgroundUntilRendered is still enabled
            if (dxImage != null && dxImage.IsUsingD3DImage && IsWaitingInBackgroundUntilRendered)
                dxImage.InvalidateD3DImage();
        }


        private void ClearBackgroundWaitingSubscribeMethod()
        {
            if (dxScene != null)
                dxScene.SetupWaitingInBackgroundUntilRendered(null);
        }


        private void SetupDirectX()
        {
            // Creating the device is deferred until here if the scene has none yet.
            if (dxScene.Device == null)
                dxScene.InitializeDevice();

            if (dxDevice != null && dxDevice.CommonStates != null && UsedGraphicsProfile != null)
            {
                try
                {
                    dxDevice.CommonStates.TextureFiltering = UsedGraphicsProfile.TextureFiltering;
                }
                catch(Exception ex)
                {
                    // A texture filtering failure only logs a warning and does not reject the
                    // profile.
                    Log.Write(LogCategory.Warning, Id, "Error setting CommonStates.TextureFiltering", ex);
                }
            }
        }

        /// <summary>
        /// Disposes the DXImage and clears the background waiting method.
        /// </summary>
        protected void DisposeDXImage()
        {
            if (dxImage != null)
            {
                dxImage.Dispose();
                dxImage = null;
            }

            ClearBackgroundWaitingSubscribeMethod();
        }

        /// <summary>
        /// Disposes the D3DHost and stops the force rendering timer.
        /// </summary>
        protected void DisposeD3DHost()
        {
            if (_d3dHost_forceRenderingTimer != null)
            {
                _d3dHost_forceRenderingTimer.Stop();
                _d3dHost_forceRenderingTimer = null;
            }

            if (d3dHost == null)
                return;

            // The border is cleared only if it still shows this host.
            if (rootBorder.Child == d3dHost)
                rootBorder.Child = null;

            // Handlers are detached before disposal so the host cannot call back into this view.
            d3dHost.HandleCreated -= _d3dHost_HandleCreated;
            d3dHost.Painting -= _d3dHost_Painting;
            d3dHost.SizeChanging -= _d3dHost_SizeChanging;

            d3dHost.Dispose();
            d3dHost = null;
        }

        // Shows the content with WPF 3D rendering
        private void SetupWpf3D()
        {
            // The WPF 3D content is built and subscribed first. Then any DirectX scene and host
            // are released.
            UpdateContentForWpf3D();
            SubscribeSceneRendering();

            if (dxScene != null)
            {
                dxScene.Dispose();
                dxScene = null;
            }

            DisposeD3DHost();

            rootBorder.Background = new SolidColorBrush(BackgroundColor);

            // The Viewport3D is assigned only when it differs, to avoid relayout.
            if (rootBorder.Child != rootViewport3D)
                rootBorder.Child = rootViewport3D;

            dxImage = null;
        }


        #endregion

        #region Event handlers

        private void _d3dHost_HandleCreated(object sender, HandleCreatedEventArgs e)
        {
            if (d3dHost == null)
                return;
            
            var clientSize = d3dHost.ClientWindowSize;
            var clientWindowWidth  = clientSize.Width;
            var clientWindowHeight = clientSize.Height;

            // The host is useful only in overlay mode. In any other mode it is removed.
            if (PresentationType != PresentationTypes.DirectXOverlay)
            {
                // This should not happen, but just in case
                DisposeD3DHost();
                return;
            }

            if (dxScene.IsInitialized)
            {
                if (!dxScene.BuffersInitialized)
                {
                    // The buffers are resized only for a non-empty client area.
                    if (clientWindowWidth != 0 && clientWindowHeight != 0)
                    {
                        double actualDpiScaleX, actualDpiScaleY;
                        GetActualDpiScale(out actualDpiScaleX, out actualDpiScaleY);

                        try
                        {
                            dxScene.Resize((int)(clientWindowWidth * actualDpiScaleX), (int)(clientWindowHeight * actualDpiScaleY));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogCategory.Error, "Failed to resize DXScene in _d3dHost_HandleCreated", ex);
                        }
                    }
                }
                else
                {
                    if (!dxScene.IsSwapChainCreated)
                    {
                        var exception = new Exception("SwapChain not created for D3DHost!");
                        Log.Write(LogCategory.Error, exception.Message);
                        throw exception;
                    }
                }
            }
            else
            {
                // During initialization UsedGraphicsProfile may still be null, so the profile
                // being tried is used.
                var graphicsProfile = UsedGraphicsProfile;
                if (graphicsProfile == null)
                    graphicsProfile = _initializingGraphicsProfile;

                if (graphicsProfile == null)
                {
                    var exception = new Exception("UsedGraphicsProfile and _initializingGraphicsProfile are null in _d3dHost_HandleCreated");
                    Log.Write(LogCategory.Error, exception.Message);
                    throw exception;
                }

                double actualDpiScaleX, actualDpiScaleY;
                GetActualDpiScale(out actualDpiScaleX, out actualDpiScaleY);

                try
                {
                    dxScene.InitializeSwapChain(e.Handle,
                                                (int)(clientWindowWidth*actualDpiScaleX),
                                                (int)(clientWindowHeight*actualDpiScaleY),
                                                graphicsProfile.PreferedMultisampleCount,
                                                graphicsProfile.SupersamplingCount,
                                                (float)DpiScaleX,
                                                (float)DpiScaleY);
                }
                catch(Exception ex)
                {
                    Log.Write(LogCategory.Error, "Failed to InitializeSwapChain on DXScene in _d3dHost_HandleCreated", ex);
                }
            }

            UpdateAspectRatio(clientWindowWidth, clientWindowHeight);

            _d3DHostWidth = clientWindowWidth;
            _d3DHostHeight = clientWindowHeight;

            // The whole scene is marked changed so the first frame in the new window is rendered
            // completely.
            dxScene.NotifyChange(DXScene.ChangeNotifications.OtherChange);

            OnDXRenderSizeChanged();


            // The root node is created only after the swap chain and size exist.
            InitializeRootNode();

            if (IsVisible)
                SubscribeSceneRendering();
        }


        void _d3dHost_Painting(object sender, EventArgs e)
        {
            // This is a one-shot skip. The flag is cleared here and also in SizeChanging.
            if (_ignoreForcePainting)
            {
                _ignoreForcePainting = false;
                return;
            }

            // This avoids starting a render from inside a render already in progress.
            if (dxScene != null && dxScene.IsRendering)
                return;

            RenderScene(true, false);
        }

        void _d3dHost_SizeChanging(object sender, EventArgs e)
        {
            var clientSize = d3dHost.ClientWindowSize;

            var clientWindowWidth  = clientSize.Width;
            var clientWindowHeight = clientSize.Height;
            _ignoreForcePainting   = false;

            // A zero or negative client size leaves the swap chain as it is, and no event or
            // render follows.
            if (clientWindowWidth <= 0 || clientWindowHeight <= 0)
            {
                Log.Write(LogCategory.Error, "Trying to resize to 0 width or height");
                return;
            }
            
            try
            {
                // The client size is passed as the pixel size with no DPI scaling.
                dxScene.Resize(clientWindowWidth, clientWindowHeight);
            }
            catch(Exception ex)
            {
                Log.Write(LogCategory.Error, "Failed to resize DXScene in _d3dHost_SizeChanging", ex);
            }

            OnDXRenderSizeChanged();

            try
            {
                RenderScene(false);
            }
            catch (Exception ex)
            {
                Log.Write(LogCategory.Error, "Failed to RenderScene in _d3dHost_SizeChanging", ex);
            }
        }

        private void _d3dHost_forceRenderingTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so that one render gives one invalidation.
            _d3dHost_forceRenderingTimer.Stop();
            InvalidateVisual();
        }

        #endregion

        #region Events

        /// <summary>
        /// Method that is called when the DXSceneDeviceCreated event is raised
        /// </summary>
        protected virtual void OnDXSceneDeviceCreated()
        {
            var handler = DXSceneDeviceCreated;
            if (handler != null)
                handler(this, null);
        }

        /// <summary>
        /// Method that is called when the Wpf3DRenderingInitialized event is raised
        /// </summary>
        protected void OnWpf3DRenderingInitialized()
        {
            var handler = Wpf3DRenderingInitialized;
            if (handler != null)
                handler(this, null);
        }

        /// <summary>
        /// Method that is called when the DXSceneInitialized event is raised
        /// </summary>
        protected void OnDXSceneInitialized()
        {
            var handler = DXSceneInitialized;
            if (handler != null)
                handler(this, null);
        }


        /// <summary>
        /// Method that is called when the DefaultSystemAdapterChanged event is raised
        /// </summary>
        protected void OnDefaultSystemAdapterChanged()
        {
            var handler = DefaultSystemAdapterChanged;
            if (handler != null)
                handler(this, null);
        }


        /// <summary>
        /// Method that is called when the DXRenderSizeChanged event is raised.
        /// </summary>
        protected void OnDXRenderSizeChanged()
        {
            if (dxScene == null)
            {
                // Without a scene, the event reports ActualWidth and ActualHeight with zero pixel
                // sizes.
                OnDXRenderSizeChanged(new System.Windows.Size(this.ActualWidth, this.ActualHeight), new SharpDX.Size2(0, 0), new SharpDX.Size2(0, 0));
            }
            else
            {
                var supersamplingFactor = dxScene.SupersamplingFactor;

                // For example, a scene of 3200×1800 at a DPI scale of 2 and a supersampling factor
                // of 2 gives a render size of 800×450 WPF units, a render pixel size of 3200×1800
                // and a final pixel size of 1600×900.
                DXRenderSize = new System.Windows.Size(dxScene.Width  / (DpiScaleX * supersamplingFactor),
                                                       dxScene.Height / (DpiScaleY * supersamplingFactor));

                DXRenderPixelSize = new SharpDX.Size2(dxScene.Width, dxScene.Height);
                DXFinalPixelSize = new SharpDX.Size2((int)(dxScene.Width  / supersamplingFactor),
                                                     (int)(dxScene.Height / supersamplingFactor));

                OnDXRenderSizeChanged(DXRenderSize, DXRenderPixelSize, DXFinalPixelSize);
            }
        }

        /// <summary>
        /// Raises the DXRenderSizeChanged event with the specified sizes.
        /// </summary>
        /// <param name="renderSize">render size in WPF units</param>
        /// <param name="renderPixelSize">render size in pixels</param>
        /// <param name="finalPixelSize">final image size in pixels</param>
        protected void OnDXRenderSizeChanged(System.Windows.Size renderSize, SharpDX.Size2 renderPixelSize, SharpDX.Size2 finalPixelSize)
        {
            if (DXRenderSizeChanged != null)
                DXRenderSizeChanged(this, new DXViewSizeChangedEventArgs(renderSize, renderPixelSize, finalPixelSize));
        }

        #endregion


        private void UpdateD3DHostPositionAndSize(double width, double height)
        {
            // && binds tighter than ||, so a null dxScene always returns. Otherwise this returns
            // only when both stored and new sizes are defined and equal and no forced update is
            // pending.
            if (Elvozo.Utilities.MathUtils.IsSame(_d3DHostWidth, width) && Elvozo.Utilities.MathUtils.IsSame(_d3DHostHeight, height) &&
                _d3DHostWidth > 0 && _d3DHostHeight > 0 &&
                width > 0 && height > 0 &&
                !_forceD3DHostPositionAndSize || dxScene == null)
                return;


            double actualDpiScaleX, actualDpiScaleY;
            GetActualDpiScale(out actualDpiScaleX, out actualDpiScaleY);

            if (PresentationType == PresentationTypes.DirectXOverlay)
            {
                // In overlay mode only the host size is changed here. The swap chain is resized
                // through the host's SizeChanging event.
                d3dHost.Width = width;
                d3dHost.Height = height;
            }
            else if (PresentationType == PresentationTypes.DirectXImage && dxImage != null)
            {
                if (!dxImage.IsDXSceneInitialized)
                    dxImage.InitializeDXScene(dxScene);

                dxImage.InitializeImageSize(width, height, actualDpiScaleX, actualDpiScaleY);
                // After the DXImage size changes, SceneRendered is raised so listeners see the new
                // size.
                OnSceneRendered();
            }

            _d3DHostWidth = width;
            _d3DHostHeight = height;

            _forceD3DHostPositionAndSize = false;
        }

        /// <summary>
        /// Creates DXDevice (when needed) and DXScene for the specified graphics profile
        /// </summary>
        /// <param name="graphicsProfile">Graphics profile</param>
        private void CreateDXSceneDeviceAndScene(GraphicsProfile graphicsProfile)
        {
            // An existing scene, for example one passed to a constructor, is kept.
            if (dxScene != null) // dxScene is already initialized
                return;

            // A device passed in or taken from a master is used. Only a device created here is
            // owned.
            if (dxDevice == null)
            {
                var dxDeviceConfiguration = graphicsProfile.GetDXDeviceConfiguration();
                
                dxDevice = new DXDevice(dxDeviceConfiguration, "DXDevice");
                if (dxDevice == null)
                    throw new DXEngineException("Cannot create DXDevice");

                _isDXDeviceOwner = true;
            }


            if (masterDXView != null)
            {
                // The second argument is true when the child gets its own rendering steps.
                dxScene = new DXScene(masterDXView.DXScene, !_useMasterRenderingSteps);
            }
            else
            {
                dxScene = new DXScene(dxDevice);
            }

            dxScene.ShaderQuality = graphicsProfile.ShaderQuality;
            dxScene.BackgroundColor = BackgroundColor.ToPremultipliedColor4();
            dxScene.IsAutomaticallyUpdatingBeforeEachRender = _isAutomaticallyUpdatingDXScene;
            dxScene.IsTransparencySortingEnabled = _isTransparencySortingEnabled;

            // InitializeDevice runs after the scene settings are copied.
            dxScene.InitializeDevice();

            // Scenes passed to a constructor never reach this line, so they are not owned.
            _isDXSceneOwner = true;
        }

        #endregion


        /// <summary>
        /// Gets the Dpi scale (dpiScaleX and dpiScaleY) for the specified visual
        /// </summary>
        /// <param name="visual">visual object for which we need to get the dpi scale</param>
        /// <param name="dpiScaleX">out value set to x DPI scale</param>
        /// <param name="dpiScaleY">out value set to y DPI scale</param>
        public static void GetDpiScale(System.Windows.Media.Visual visual, out double dpiScaleX, out double dpiScaleY)
        {
            // Without a presentation source, or before the element is connected to one, this
            // reports 1.
            var source = System.Windows.PresentationSource.FromVisual(visual);

            if (source != null && source.CompositionTarget != null)
            {
                dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            else
            {
                dpiScaleX = 1;
                dpiScaleY = 1;
            }
        }

        /// <summary>
        /// The first DPI resolved from a presentation source is cached in the fields. Values set
        /// through DpiScaleX and DpiScaleY are never overwritten. When there is no source, 1 is
        /// used without caching, so a later call can still read the real DPI.
        /// </summary>
        private void GetActualDpiScale(out double actualDpiScaleX, out double actualDpiScaleY)
        {
            actualDpiScaleX = _dpiScaleX;
            actualDpiScaleY = _dpiScaleY;

            var source = System.Windows.PresentationSource.FromVisual(this);

            if (source != null && source.CompositionTarget != null)
            {
                if (double.IsNaN(actualDpiScaleX))
                {
                    actualDpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                    _dpiScaleX = actualDpiScaleX;
                }
                if (double.IsNaN(actualDpiScaleY))
                {
                    actualDpiScaleY = source.CompositionTarget.TransformToDevice.M22;
                    _dpiScaleY = actualDpiScaleY;
                }
            }
            else
            {
                if (double.IsNaN(actualDpiScaleX))
                    actualDpiScaleX = 1;

                if (double.IsNaN(actualDpiScaleY))
                    actualDpiScaleY = 1;
            }
        }
    }
}
