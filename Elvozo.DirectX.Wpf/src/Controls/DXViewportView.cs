using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Models;
using Elvozo.DirectX.Logs;
using Elvozo.DirectX.Utilities;
using Point = System.Windows.Point;

namespace Elvozo.DirectX.Controls
{
    /// <summary>
    /// DXViewportView control is used for rendering of standard WPF Viewport3D control. It can use CPU or GPU rendering.
    /// DXViewportView is defined inside XAML:
    /// <code>
    /// &lt;dx:DXViewportView x:Name="dxViewportView"&gt;
    ///   &lt;Viewport3D x:Name="viewport3D"&gt;
    ///   &lt;/Viewport3D&gt;
    /// &lt;/dx:DXViewportView&gt;
    /// </code>
    /// </summary>
    [ContentProperty("Viewport3D")]
    public class DXViewportView : DXView, IDependencyPropertyChangedHandler
    {
        private static readonly object LogSource = null; // used in Log.DebugInfo and other Log calls

        public const string RootSceneNodeName = "DXViewportViewRootNode";

        public static readonly DependencyProperty DXViewportViewProperty =
            DependencyProperty.Register("DXViewportView", typeof (WeakReference), typeof (DXViewportView));

        /// <summary>
        /// Returns the DXViewportView that shows the specified Viewport3D (the reference stored by the view in DXViewportViewProperty or in the Viewport3D.Tag), or null.
        /// </summary>
        public static DXViewportView GetDXViewportView(System.Windows.Controls.Viewport3D viewport3D)
        {
            if (viewport3D == null)
                return null;

            var weakReference = (WpfInteropSettings.Instance.IsSharingEnabled ? viewport3D.GetValue(DXViewportViewProperty) : viewport3D.Tag) as WeakReference;

            return weakReference != null ? weakReference.Target as DXViewportView : null;
        }

        /// <summary>
        /// Viewport3D  property defines standard WPF Viewport3D object that will be rendered inside DXViewportView.
        /// </summary>
        public System.Windows.Controls.Viewport3D Viewport3D
        {
            get
            {
                return (System.Windows.Controls.Viewport3D)GetValue(Viewport3DProperty);
            }
            set
            {
                SetValue(Viewport3DProperty, value);
            }
        }

        /// <summary>
        /// Viewport3DProperty defines standard WPF Viewport3D object that will be rendered inside DXViewportView.
        /// </summary>
        public static readonly DependencyProperty Viewport3DProperty =
            DependencyProperty.Register("Viewport3D", typeof(System.Windows.Controls.Viewport3D), typeof(DXViewportView),
                                        new FrameworkPropertyMetadata(null, Viewport3DPropertyChanged));

        private static void Viewport3DPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Reassigning the same Viewport3D is ignored, so it is not released and attached
            // again.
            if (e.OldValue == e.NewValue)
                return;

            var dxViewportView = (DXViewportView)d;
            var oldViewport3D = (System.Windows.Controls.Viewport3D)e.OldValue;
            var newViewport3D = (System.Windows.Controls.Viewport3D)e.NewValue;

            dxViewportView.OnViewport3DPropertyChanged(oldViewport3D, newViewport3D);
        }

        /// <summary>
        /// Gets or sets the UseViewport3DCamera dependency property. This property defines whether the camera that is defined
        /// on the Viewport3D should be used for rendering. If true then DXScene camera is synchronized with Viewport3D camera.
        /// <para>
        /// Default is true.
        /// </para>
        /// </summary>
        public bool UseViewport3DCamera
        {
            get
            {
                return (bool)GetValue(UseViewport3DCameraProperty);
            }
            set
            {
                SetValue(UseViewport3DCameraProperty, value);
            }
        }
        /// <summary>
        /// Defines whether the camera that is defined
        /// on the Viewport3D should be used for rendering. If true then DXScene camera is synchronized with Viewport3D camera
        /// </summary>
        public static readonly DependencyProperty UseViewport3DCameraProperty =
            DependencyProperty.Register("UseViewport3DCamera", typeof (bool), typeof (DXViewportView),
                                        new FrameworkPropertyMetadata(true, UseViewport3DCameraPropertyChanged));

        private static void UseViewport3DCameraPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dxViewportView = (DXViewportView)d;
            if (dxViewportView.dxScene != null)
            {
                // Turning the property off passes null, which removes the WpfCamera and returns
                // the scene to its default camera.
                if ((bool)e.NewValue)
                    dxViewportView.UpdateWpfCamera(dxViewportView.Viewport3D);
                else
                    dxViewportView.UpdateWpfCamera(null);
            }
        }

        public static bool UseTwoSidedMaterialsForSolidObjects = true;
        public static bool UseTwoSidedMaterialsForTransparentObjects = false;


        private WpfCamera _wpfCamera;

        private INameScope _currentNameScope;
        private Camera _viewport3DCamera;

        private WpfVisual3DCollectionNode _wpfVisual3DCollectionNode;
        private DependencyPropertyChangedManager _viewport3DCameraObserver;


        #region Constructors

        /// <summary>
        /// Initializes a new DXViewportView instance.
        /// </summary>
        public DXViewportView()
            : this((System.Windows.Controls.Viewport3D)null)
        {
        }

        /// <summary>
        /// Initializes a new DXViewportView instance with the specified Viewport3D (that is rendered inside the DXViewportView).
        /// </summary>
        /// <param name="viewport3D">Viewport3D object that is to be rendered inside DXViewportView.</param>
        public DXViewportView(System.Windows.Controls.Viewport3D viewport3D)
        {
            if (viewport3D != null)
                Viewport3D = viewport3D;

            InitializeLocalVariables();
        }


        /// <summary>
        /// Initializes a new DXViewportView instance with the specified DXDevice.
        /// </summary>
        /// <param name="dxDevice">DXDevice that is to be used by the DXViewportView.</param>
        public DXViewportView(DXDevice dxDevice, System.Windows.Controls.Viewport3D viewport3D = null)
            : base(dxDevice)
        {
            if (viewport3D != null)
                Viewport3D = viewport3D;

            InitializeLocalVariables();
        }

        /// <summary>
        /// Initializes a new DXViewportView instance with the specified DXScene (that is rendered inside the DXViewportView).
        /// </summary>
        /// <param name="dxScene">DXScene instance that defines the 3D scene that is to be rendered in this DXViewportView.</param>
        public DXViewportView(DXScene dxScene, System.Windows.Controls.Viewport3D viewport3D = null)
            : base(dxScene)
        {
            if (viewport3D != null)
            {
                Viewport3D = viewport3D;

                // Without a scene there is no root to attach to, so the node is created later in
                // InitializeRootNode.
                if (dxScene != null)
                    CreateRootNode(viewport3D);
            }

            InitializeLocalVariables();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="masterDXViewportView">masterDXViewportView is used as an input since multiple direct X 3D views are used. The master DXView is used to handle DirectX device.</param>
        /// <param name="viewport3D">Viewport3D object that is to be rendered inside DXViewportView.</param>
        /// <param name="useMasterRenderingSteps">useMasterRenderingSteps defines whether this view uses its own RenderingSteps for its own scene or it shares the master rendering steps.</param>
        public DXViewportView(DXViewportView masterDXViewportView, System.Windows.Controls.Viewport3D viewport3D, bool useMasterRenderingSteps = true)
            : base(masterDXViewportView, useMasterRenderingSteps)
        {
            // An additional view needs its own Viewport3D to follow the camera, so null is
            // rejected.
            if (viewport3D == null)
                throw new ArgumentNullException("viewport3D");

            Viewport3D = viewport3D;

            InitializeLocalVariables();
        }

        #endregion

        #region InitializeRootNode, MasterDXViewOnDXSceneInitialized, OnDXSceneDeviceCreated
        /// <summary>
        /// Called from constructor and sets DXScene.RootNode to a SceneNode with Viewport3D objects.
        /// </summary>
        protected override void InitializeRootNode()
        {
            // Additional views only track the camera; the scene content comes from the master's
            // root node.
            if (masterDXView != null)
            {
                // WPF Viewport3D is shared between master and additional DXViewportViews so we need to update camera here
                UpdateWpfCamera(Viewport3D);
            }
            else
            {
                CreateRootNode(Viewport3D);
            }
        }


        /// <summary>
        /// Called on additional DXViewportViews (that have master DXView specified) when master DXView is already initialized
        /// and render sceen size is set.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        protected internal override void MasterDXViewOnDXSceneInitialized(object sender, EventArgs e)
        {
            if (masterDXView == null)
                return;

            base.MasterDXViewOnDXSceneInitialized(sender, e);

            // WPF Viewport3D is shared between master and additional DXViewportViews so we need to update camera here
            UpdateWpfCamera(Viewport3D);
        }


        /// <summary>
        /// Called when DeviceCreated method is called on the DXScene that is rendered inside this DXViewportView
        /// </summary>
        protected override void OnDXSceneDeviceCreated()
        {
            var viewport = Viewport3D;
            if (viewport != null)
            {
                WpfInteropSettings.Instance.UpdateLineThickness(viewport);

                // This subscription keeps line thickness in step with later changes to hardware
                // line settings.
                DXScene.HardwareAccelerate3DLineSettingsChanged += OnDXSceneHardwareAccelerate3DLineSettingsChanged;
            }

            base.OnDXSceneDeviceCreated();
        }

        private void OnDXSceneHardwareAccelerate3DLineSettingsChanged(object sender, EventArgs eventArgs)
        {
            WpfInteropSettings.Instance.UpdateLineThickness(Viewport3D);
        }

        #endregion


        #region UpdateContentForDirectX and Wpf3D
        /// <summary>
        /// Called only from master DXViewportView when DirectX is used for rendering.
        /// </summary>
        protected override void UpdateContentForDirectX()
        {
            // Nothing to do for Viewport3DView
        }

        /// <summary>
        /// Called when Wpf3D is used for rendering.
        /// </summary>
        protected override void UpdateContentForWpf3D()
        {
            var viewport3D = Viewport3D;
            // Stretch alignment and the first size are applied only when the viewport changes, not
            // on every update.
            if (rootViewport3D != viewport3D)
            {
                viewport3D.HorizontalAlignment = HorizontalAlignment.Stretch;
                viewport3D.VerticalAlignment = VerticalAlignment.Stretch;

                double actualWidth, actualHeight;
                if (LayoutHelper.GetRenderSize(this, out actualWidth, out actualHeight))
                    DXView_SizeChanged(actualWidth, actualHeight);

                rootViewport3D = viewport3D;
            }

            // The child is reassigned only when it differs, which avoids needless visual tree
            // changes.
            if (rootBorder.Child != rootViewport3D)
                rootBorder.Child = rootViewport3D;
        }
        #endregion


        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            // The nearest name scope found up the logical tree is given to the viewport, so named
            // elements inside it resolve in the enclosing XAML scope.
            _currentNameScope = GetFirstNameScope(this);

            if (Viewport3D != null)
                NameScope.SetNameScope(Viewport3D, _currentNameScope);

            base.OnVisualParentChanged(oldParent);
        }

        private void OnViewport3DPropertyChanged(System.Windows.Controls.Viewport3D oldViewPort, System.Windows.Controls.Viewport3D newViewPort)
        {
            // The old viewport is released first so that its owner mark, name scope and scene node
            // are cleared before the new one is attached.
            ReleaseViewport3D(oldViewPort);

            if (newViewPort == null)
            {
                rootBorder.Child = null;

                DisposeD3DHost();
                DisposeDXImage();
            }
            else
            {
                // A weak reference is stored on the viewport so that it can name its owning view
                // without keeping that view alive.
                var weakThis = new WeakReference(this);

                // we define DXViewportViewProperty property that holds reference to this view
                // this property will be removed when Viewport3D is displayed inside other DXView 
                // and will also be available for determining which view "owns" the Viewport3D instance
                if (WpfInteropSettings.Instance.IsSharingEnabled)
                    newViewPort.SetValue(DXViewportViewProperty, weakThis);
                else
                    newViewPort.Tag = weakThis;

                if (_currentNameScope != null)
                    NameScope.SetNameScope(newViewPort, _currentNameScope);


                // An explicit DataContext on the viewport is kept; only an empty one inherits this
                // view's context.
                if (newViewPort.DataContext == null)
                {
                    object dataContext = DataContext;
                    if (dataContext != null)
                        newViewPort.DataContext = dataContext;
                }

                // Before the scene is initialized nothing more is done here; InitializeRootNode
                // builds the content later.
                if (IsSceneInitialized)
                {
                    if (UsedGraphicsProfile != null && UsedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
                    {
                        UpdateContentForWpf3D();
                    }
                    else
                    {
                        CreateRootNode(newViewPort);
                    }
                }

                // Raise Loaded event on Viewport3D 
                // This will notify WPF 3D parent (if this DXViewportView is children of a WPF 3D Visual) that the DXViewportView is now loaded so it can remove the <Model3D> object
                // and let DXViewportView host it.
                newViewPort.RaiseEvent(new RoutedEventArgs(LoadedEvent, this));
            }
        }

        /// <summary>
        /// This walks up through Parent links only, stopping at the first element that has a name
        /// scope, and returns null when none is found.
        /// </summary>
        private INameScope GetFirstNameScope(FrameworkElement parentElement)
        {
            INameScope nameScope = NameScope.GetNameScope(parentElement);
            if (nameScope != null)
                return nameScope;

            parentElement = parentElement.Parent as FrameworkElement;

            if (parentElement == null)
                return null;

            return GetFirstNameScope(parentElement);
        }

        private void InitializeLocalVariables()
        {
            DataContextChanged += DXViewportViewDataContextChanged;
        }

        /// <summary>
        /// The viewport always follows this view's context here, even if it had its own
        /// DataContext.
        /// </summary>
        void DXViewportViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var viewport3d = Viewport3D;

            if (viewport3d != null)
                viewport3d.DataContext = DataContext;
        }

        internal override void DXView_SizeChanged(double actualWidth, double actualHeight)
        {
            var viewport3D = Viewport3D;

            if (viewport3D == null)
                return;

            viewport3D.Width = actualWidth;
            viewport3D.Height = actualHeight;

            // Measure and Arrange are forced only when DirectX renders, because the Viewport3D is
            // then not in the visual tree and WPF would never lay it out on its own; in Wpf3D mode
            // it is hosted in rootBorder and laid out normally.
            if (UsedGraphicsProfile != null && UsedGraphicsProfile.DriverType != GraphicsProfile.DriverTypes.Wpf3D)
            {
                viewport3D.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                if (actualWidth > 0)
                {
                    // A positive requested width with a zero desired width after Measure means WPF
                    // skipped measuring, which happens while layout is suspended on the viewport;
                    // the block below clears that flag and measures again.
                    if (viewport3D.DesiredSize.Width == 0)
                    {
                        // Try workaround:
                        // Set IsLayoutSuspended to False and call Measure again

                        try
                        {
                            // The private _flags field of Visual is read through reflection
                            // because layout suspension has no public setter; if the field is
                            // absent, flags is null and the workaround is skipped without error.
                            FieldInfo flags = typeof(Visual).GetField("_flags", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                            if (flags != null)
                            {
                                uint valueUInt32 = (uint)flags.GetValue(viewport3D);
                                // The mask value is looked up by enum name rather than hard coded,
                                // so it follows whatever numeric value the runtime assigns to
                                // IsLayoutSuspended.
                                uint fIsLayoutSuspendedMask = (uint)Enum.Parse(flags.FieldType, "IsLayoutSuspended", false);

                                if ((valueUInt32 & fIsLayoutSuspendedMask) != 0)
                                {
                                    // Only the suspended bit is cleared; every other flag bit
                                    // keeps its value, and the result is converted back to the
                                    // field's enum type before it is written.
                                    var newValue = Enum.ToObject(flags.FieldType, valueUInt32 & ~fIsLayoutSuspendedMask);
                                    flags.SetValue(viewport3D, newValue);

                                    viewport3D.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                }
                                else
                                {
                                    Log.Debug(LogSource, Id, "Layout is not suspended.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.DebugWarn(LogSource, Id, "Error disabling IsLayoutSuspended", ex);
                        }
                    }
                }

                viewport3D.Arrange(new Rect(0, 0, actualWidth, actualHeight));

                // The camera observer is created here only if none exists yet, so repeated size
                // changes do not replace an observer set up by UpdateWpfCamera.
                if (_viewport3DCameraObserver == null)
                    ObserveViewport3DCamera(viewport3D);
            }
        }

        private void CreateRootNode(System.Windows.Controls.Viewport3D viewport3D)
        {
            // Additional views that have a master never build their own root node; they share the
            // Viewport3D content through the master's scene.
            if (viewport3D == null || masterDXView != null)
                return;

            // The collection node is created once and reused; ReleaseViewport3D disposes it and
            // clears the field, so a new Viewport3D gets a new node.
            if (_wpfVisual3DCollectionNode == null)
            {
                string nameToSet;
                if (string.IsNullOrEmpty(Name))
                    nameToSet = "Viewport3D.Children";
                else
                    nameToSet = Name + ".Children";

                _wpfVisual3DCollectionNode = new WpfVisual3DCollectionNode(viewport3D.Children, ObjectNames, nameToSet, null);
            }

            if (dxScene != null)
            {
                if (dxScene.RootNode != null)
                {
                    // A root node that is itself a collection node is dropped whole; any other
                    // root keeps its own children and loses only its collection nodes, so a
                    // previous Viewport3D's children are never rendered twice.
                    if (dxScene.RootNode is WpfVisual3DCollectionNode)
                    {
                        dxScene.RootNode = null; // Just clean the root node
                    }
                    else
                    {
                        // Remove all WpfVisual3DCollectionNodes from existing root node
                        var childNodes = dxScene.RootNode.ChildNodes;
                        // The loop runs backwards so that RemoveChildAt does not shift the
                        // indexes of children still to be checked.
                        for (int i = childNodes.Count - 1; i >= 0; i--)
                        {
                            if (childNodes[i] is WpfVisual3DCollectionNode)
                            {
                                dxScene.RootNode.RemoveChildAt(i);
                            }
                        }
                    }
                }

                // This also covers the case where the old collection-node root was just
                // cleared above, giving a fresh named root node.
                if (dxScene.RootNode == null)
                    dxScene.RootNode = new SceneNode(RootSceneNodeName);

                dxScene.RootNode.AddChild(_wpfVisual3DCollectionNode);

                // The camera is updated only after the root node exists, because UpdateWpfCamera
                // needs dxScene and notifies a camera change on it.
                UpdateWpfCamera(viewport3D); // Create WpfCamera from Viewport3D.Camera
            }
        }

        /// <summary>
        /// Called from master DXViewportView that handles WPF Viewport3D; If viewport3D is null then WpfCamera is cleared.
        /// </summary>
        /// <param name="viewport3D"></param>
        private void UpdateWpfCamera(System.Windows.Controls.Viewport3D viewport3D)
        {
            if (dxScene == null)
            {
                Log.DebugWarn(LogSource, Id, "UpdateWpfCamera called with dxScene == null");
                return;
            }

            // Convert WPF Camera to DXEngine WpfCamera and set it to DXScene's Camera
            if (UseViewport3DCamera)
            {
                Camera newCamera;
                if (viewport3D != null)
                    newCamera = viewport3D.Camera;
                else
                    newCamera = null;

                // A new WpfCamera is built only when the Viewport3D camera instance changes;
                // changes to properties of the same camera arrive through the observer instead.
                if (_wpfCamera == null || _wpfCamera.Camera != newCamera)
                {
                    ReleaseWpfCameraObserver();

                    // The old WpfCamera is detached from its WPF camera before it is replaced, so
                    // it stops tracking that camera.
                    if (_wpfCamera != null)
                        _wpfCamera.Camera = null;

                    if (newCamera != null)
                    {
                        float aspectRatio;
                        // A zero scene height would divide by zero, so 1.0 is used until the size
                        // is known; for example an 800 x 600 scene gives 1.333.
                        if (dxScene.Height != 0)
                            aspectRatio = ((float)dxScene.Width) / dxScene.Height;
                        else
                            aspectRatio = 1.0f;

                        _wpfCamera = new WpfCamera(newCamera, aspectRatio);
                        _viewport3DCamera = newCamera;

                        ObserveViewport3DCamera(Viewport3D);
                    }
                    else
                    {
                        _viewport3DCamera = null;
                        _wpfCamera = null;
                    }
                }

                // The camera change is notified only when the scene camera actually changes, which
                // avoids needless culling rebuilds.
                if (dxScene.Camera != _wpfCamera)
                {
                    dxScene.Camera = _wpfCamera;
                    dxScene.NotifyChange(DXScene.ChangeNotifications.CameraChanged); // Rebuild back-face culling
                }
            }
            else
            {
                if (_wpfCamera != null)
                {
                    ReleaseWpfCameraObserver();

                    // The scene camera is cleared only if it is still the WpfCamera set by this
                    // view, so a camera assigned by other code is left in place.
                    if (dxScene.Camera == _wpfCamera)
                    {
                        dxScene.Camera = null; // Use default camera
                        dxScene.NotifyChange(DXScene.ChangeNotifications.CameraChanged); // Rebuild back-face culling
                    }

                    _viewport3DCamera = null;
                    _wpfCamera = null;
                }
            }
        }

        private void ReleaseWpfCameraObserver()
        {
            if (_viewport3DCameraObserver != null)
            {
                _viewport3DCameraObserver.Dispose();
                _viewport3DCameraObserver = null;
            }
        }

        private void ObserveViewport3DCamera(System.Windows.Controls.Viewport3D viewport3D)
        {
            ReleaseWpfCameraObserver();

            _viewport3DCameraObserver = new DependencyPropertyChangedManager(this, viewport3D, true, false);
            _viewport3DCameraObserver.SubscribePropertyChanged(System.Windows.Controls.Viewport3D.CameraProperty, typeof(System.Windows.Controls.Viewport3D));
        }

        void IDependencyPropertyChangedHandler.OnDependencyPropertyChanged(DependencyProperty dependencyProperty)
        {
            var viewport3D = Viewport3D;

            // A replaced camera instance needs a new WpfCamera; any other change to the observed
            // camera property only needs culling rebuilt.
            if (viewport3D != null && viewport3D.Camera != _viewport3DCamera)
                UpdateWpfCamera(viewport3D);
            else if (dxScene != null)
                dxScene.NotifyChange(DXScene.ChangeNotifications.CameraChanged); // Rebuild back-face culling
        }


        #region GetClosestHitObject and GetAllHitObjects
        /// <summary>
        /// Gets the closest hit object and returns DXRayHitTestResult or null. The method uses Viewport3D visual tree to get the result.
        /// <para>
        /// This method can only be used if this DXView did not create the RenderTarget (DXViewportView is used inside D3D10 or DXImageControl)
        /// and thus does not know the world 3D position being hit. For more info see DXView.GetClosestHitObject.
        /// </para>
        /// </summary>
        /// <param name="position">mouse position relative to the DXViewportView</param>
        /// <returns>Object hit info or null</returns>
        public DXRayHitTestResult GetClosestHitObject(Point position)
        {
            DXRayHitTestResult hitTestResult;

            if (DXScene != null)
            {
                SharpDX.Ray hitRay = DXScene.GetRayFromCamera((int)position.X, (int)position.Y);
                // Additional scenes are hit tested through their master scene, which holds the
                // shared scene content.
                if (DXScene.MasterDXScene != null)
                    hitTestResult = DXScene.MasterDXScene.GetClosestHitObject(hitRay);
                else
                    hitTestResult = DXScene.GetClosestHitObject(hitRay);
            }
            else
            {
                // Without a DXScene, WPF's own hit testing is used; only mesh hits produce a
                // result.
                var wpfHitObject = VisualTreeHelper.HitTest(Viewport3D, position) as RayMeshGeometry3DHitTestResult;
                if (wpfHitObject != null)
                    hitTestResult = new DXRayHitTestWpfModel3DResult(wpfHitObject.PointHit.ToVector3(), null, (float)wpfHitObject.DistanceToRayOrigin, wpfHitObject.ModelHit as GeometryModel3D);
                else
                    hitTestResult = null;
            }

            return hitTestResult;
        }

        /// <summary>
        /// Gets all hit object and returns List of DXRayHitTestResult objects or null. The method uses Viewport3D visual tree to get the result.
        /// <para>
        /// This method can only be used if this DXView did not create the RenderTarget (DXViewportView is used inside D3D10 or DXImageControl)
        /// and thus does not know the world 3D position being hit. For more info see DXView.GetClosestHitObject.
        /// </para>
        /// </summary>
        /// <param name="position">mouse position relative to the DXViewportView</param>
        /// <returns>List of DXRayHitTestResult objects, or null</returns>
        public List<DXRayHitTestResult> GetAllHitObjects(Point position)
        {
            List<DXRayHitTestResult> hitTestResults;

            if (DXScene != null)
            {
                SharpDX.Ray hitRay = DXScene.GetRayFromCamera((int)position.X, (int)position.Y);
                if (DXScene.MasterDXScene != null)
                    hitTestResults = DXScene.MasterDXScene.GetAllHitObjects(hitRay);
                else
                    hitTestResults = DXScene.GetAllHitObjects(hitRay);
            }
            else
            {
                hitTestResults = new List<DXRayHitTestResult>();

                // The callback has no state argument, so the list is passed through this field and
                // always cleared afterwards.
                _tempHitTestResults = hitTestResults;

                try
                {
                    var pointHitTestParameters = new PointHitTestParameters(position);
                    VisualTreeHelper.HitTest(Viewport3D, null, resultCallback: HitTestResultCallback, hitTestParameters: pointHitTestParameters);
                }
                finally
                {
                    _tempHitTestResults = null;
                }
            }

            return hitTestResults;
        }

        /// <summary>
        /// Gets the closest hit 3D position. The method uses Viewport3D visual tree to get the result.
        /// <para>
        /// This method can only be used if this DXView did not create the RenderTarget (DXViewportView is used inside D3D10 or DXImageControl)
        /// and thus does not know the world 3D position being hit. For more info see DXView.GetClosestHitObject.
        /// </para>
        /// </summary>
        /// <param name="position">mouse position relative to the DXViewportView</param>
        /// <returns>Hit 3D position or null</returns>
        public Point3D? GetHitPosition(Point position)
        {
            var hitObject = GetClosestHitObject(position);
            if (hitObject != null)
                return hitObject.HitPosition.ToWpfPoint3D();

            return null;
        }

        private List<DXRayHitTestResult> _tempHitTestResults;

        private HitTestResultBehavior HitTestResultCallback(HitTestResult hitTestResult)
        {
            var rayMeshHitTestResult = hitTestResult as RayMeshGeometry3DHitTestResult;
            // Hit testing stops at the first result that is not a mesh hit, and also when no list
            // is active.
            if (rayMeshHitTestResult == null || _tempHitTestResults == null)
                return HitTestResultBehavior.Stop;

            var dxHitTestResult = new DXRayHitTestWpfModel3DResult(rayMeshHitTestResult.PointHit.ToVector3(), null, (float)rayMeshHitTestResult.DistanceToRayOrigin, rayMeshHitTestResult.ModelHit as GeometryModel3D);
            _tempHitTestResults.Add(dxHitTestResult);

            return HitTestResultBehavior.Continue; // Get all hit test results
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The viewport is released only once, and only on explicit disposal; the base
                // dispose always runs.
                if (disposing && !IsDisposed)
                {
                    ReleaseViewport3D(Viewport3D);

                    _currentNameScope = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void ReleaseViewport3D(System.Windows.Controls.Viewport3D viewport3D)
        {
            ReleaseWpfCameraObserver();

            if (_wpfCamera != null)
            {
                _wpfCamera.Camera = null;
                _wpfCamera = null;
            }

            if (_wpfVisual3DCollectionNode != null)
            {
                // First remove custom Visual3DCollectionNode from DXScene.RootNode
                if (dxScene != null && dxScene.RootNode == _wpfVisual3DCollectionNode)
                {
                    dxScene.RootNode = null;
                    dxScene.NotifyChange(DXScene.ChangeNotifications.SceneNodesCountChanged);
                }

                _wpfVisual3DCollectionNode.Dispose();
                _wpfVisual3DCollectionNode = null;
            }

            rootViewport3D = null;


            if (viewport3D == null)
                return;

            // The name scope is removed only when this view set one.
            if (_currentNameScope != null)
                NameScope.SetNameScope(viewport3D, null);

            WeakReference weakThis;

            if (WpfInteropSettings.Instance.IsSharingEnabled)
            {
                weakThis = viewport3D.GetValue(DXViewportViewProperty) as WeakReference;
                viewport3D.ClearValue(DXViewportViewProperty);
            }
            else
            {
                weakThis = viewport3D.Tag as WeakReference;
                viewport3D.Tag = null;
            }

            // Check if we created the viewport = only then we let the WpfParent to add the Viewport3D content again
            if (weakThis != null)
            {
                // Raise Unloaded event on Viewport3D 
                viewport3D.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent, this));
            }
        }
    }
}
