using Elvozo.Common;
using Elvozo.Common.Cameras;
using Elvozo.Utilities;
using Elvozo.Visuals;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Elvozo.Animation;

#pragma warning disable 1591 // missing XML comment

namespace Elvozo.Cameras
{
    /// <summary>
    /// BaseCamera is hosted inside a Viewport3D to enable control of Viewport3D.Camera (PerspectiveCamera or OrthographicCamera).
    /// </summary>
    public abstract class BaseCamera : FrameworkElement, ICompositionRenderingSubscriber
    {
        internal const double DefaultFieldOfView = 45;
        internal const double DefaultCameraWidth = 100;
        internal const double DefaultFarPlaneDistance = double.PositiveInfinity;
        internal const double DefaultNearPlaneDistance = 1.0 / 8.0; // 0.125

        internal static Vector3D DefaultUpDirection = new Vector3D(0, 1, 0); // Y axis

        private bool _isRenderingSubscribed;

        private bool _ignoreModifyingProperties;
        private bool _showInfoElement;

        private bool? _isDesignTime;

        private ProjectionCamera cameraToProjectPointWith;

        private double _lastFieldOfView;
        private DateTime _lastRenderingTime;

        private double _headingChange;
        private double _attitudeChange;
        private double _acceleration;
        private EasingFunctionDelegate _easingFunction;

        private DateTime _easingFunctionStartTime;
        private bool _ignoreOnRendering;
        private double _easingFunctionMultiplier;

        private bool _ignoreRemoveCameraLight;
        private bool _lastIsValid;
        private ContentVisual3D _currentCameraLightVisual3D;
        private bool _ignoreCameraLightChanged;

        private CameraChangedRoutedEventArgs _cameraChangedRoutedEventArgs;
        private Elvozo.Common.Cameras.PreviewCameraChangedRoutedEventArgs _previewCameraChangedRoutedEventArgs;

        private int isValidChangedSubscribeCount;

        internal static readonly DirectionalLight defaultCameraLight;

        protected bool isDirty;
        protected bool isInitializing;
        protected bool isWorldToViewportMatrixDirty;
        protected bool isworldToViewportMatrixValid;
        protected Matrix3D worldToViewportMatrix;
        protected FrameworkElement infoElement;

        private bool _isInfoElementInitialized;

        private int _camerasToUpdate = -1;
        private Size _lastViewportSize = Size.Empty;
        private bool _updateCameraLightOnce = true;

        /// <summary>
        /// Specifies the type of camera that this camera controls.
        /// </summary>
        public enum CameraTypes
        {
            /// <summary>
            /// Will create a PerspectiveCamera when CameraType is changing.
            /// </summary>
            PerspectiveCamera,

            /// <summary>
            /// Will create an OrthographicCamera when CameraType is changing.
            /// </summary>
            OrthographicCamera,
        }

        /// <summary>
        /// Function that gets relative time (from 0 to 1) and returns relative rotation speed.
        /// </summary>
        public delegate double EasingFunctionDelegate(double x);

        /// <summary>
        /// Gets true when the camera is running in design mode.
        /// </summary>
        protected bool IsDesignTime
        {
            get
            {
                if (!_isDesignTime.HasValue)
                    _isDesignTime = DesignerProperties.GetIsInDesignMode(this);

                return _isDesignTime.Value;
            }
        }

        /// <summary>
        /// Specifies the type of camera that will be create when BaseCamera is created.
        /// </summary>
        public CameraTypes CameraType
        {
            get { return (CameraTypes) GetValue(CameraTypeProperty); }
            set { SetValue(CameraTypeProperty, value); }
        }

        /// <summary>
        /// Identifies the CameraType dependency property.
        /// </summary>
        public static readonly DependencyProperty CameraTypeProperty =
            DependencyProperty.Register("CameraType", typeof(CameraTypes), typeof(BaseCamera), new FrameworkPropertyMetadata(CameraTypes.PerspectiveCamera, CameraTypePropertyPropertyChanged));

        protected static void CameraTypePropertyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BaseCamera sender = (BaseCamera) d;

            if (sender.TargetViewport3D == null)
                return;


            // if Viewport.Camera cannot be changed directly
            // we need to create a new camera and assign it to our CurrentCamera

            Camera currentCamera = sender.CurrentCamera;
            CameraTypes newCameraType = (CameraTypes)e.NewValue;

            if (currentCamera == null)
            {
                if (sender.TargetViewport3D != null)
                {
                    sender.CreateNewCamera(sender.TargetViewport3D, newCameraType);
                    sender.Refresh(); // This will set CameraMatrix from the current WPF camera
                }
            }
            else
            {
                if ((newCameraType == CameraTypes.PerspectiveCamera && !(currentCamera is PerspectiveCamera)) ||
                    (newCameraType == CameraTypes.OrthographicCamera && !(currentCamera is OrthographicCamera)))
                {
                    // type of Camera changed
                    sender.CreateNewCamera(sender.TargetViewport3D, newCameraType);
                    sender.Refresh(); // This will set CameraMatrix from the current WPF camera
                }
            }
        }


        public double FieldOfView
        {
            get { return (double) GetValue(FieldOfViewProperty); }
            set { SetValue(FieldOfViewProperty, value); }
        }

        public static readonly DependencyProperty FieldOfViewProperty =
            DependencyProperty.Register("FieldOfView", typeof(double), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(DefaultFieldOfView, FieldOfViewPropertyChanged));

        protected static void FieldOfViewPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BaseCamera sender = (BaseCamera) d;
            double newFieldOfView = (double) e.NewValue;

            var perspectiveCamera = sender.CurrentCamera as PerspectiveCamera;
            if (perspectiveCamera != null)
            {
                if (!perspectiveCamera.IsFrozen && perspectiveCamera.FieldOfView != newFieldOfView)
                    perspectiveCamera.FieldOfView = newFieldOfView;
            }
        }

        public double CameraWidth
        {
            get { return (double) GetValue(CameraWidthProperty); }
            set { SetValue(CameraWidthProperty, value); }
        }

        public static readonly DependencyProperty CameraWidthProperty =
            DependencyProperty.Register("CameraWidth", typeof(double), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(DefaultCameraWidth, CameraWidthPropertyChanged));

        protected static void CameraWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BaseCamera sender)
            {
                if (sender._ignoreModifyingProperties ||
                    sender.CurrentCamera is not OrthographicCamera camera ||
                    camera.IsFrozen ||
                    !sender.IsEnabled)
                    return;

                if (sender.OnPreviewCameraChanged(e))
                {
                    sender._ignoreModifyingProperties = true;
                    sender.SetValue(e.Property, e.OldValue);
                    sender._ignoreModifyingProperties = false;
                    return;
                }

                var newWidth = (double)e.NewValue;

                if (camera.Width != newWidth)
                {
                    camera.Width = newWidth;
                    sender.isWorldToViewportMatrixDirty = true;
                }

                sender.OnCameraChanged();
            }
        }

        public double FarPlaneDistance
        {
            get { return (double) GetValue(FarPlaneDistanceProperty); }
            set { SetValue(FarPlaneDistanceProperty, value); }
        }

        public static readonly DependencyProperty FarPlaneDistanceProperty =
            DependencyProperty.Register("FarPlaneDistance", typeof(double), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(DefaultFarPlaneDistance, FarPlaneDistancePropertyChanged));

        protected static void FarPlaneDistancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BaseCamera sender = (BaseCamera) d;
            var newValue = (double) e.NewValue;

            if (sender.CurrentCamera != null && !sender.CurrentCamera.IsFrozen && sender.CurrentCamera.FarPlaneDistance != newValue)
                sender.CurrentCamera.FarPlaneDistance = newValue;
        }

        public double NearPlaneDistance
        {
            get { return (double) GetValue(NearPlaneDistanceProperty); }
            set { SetValue(NearPlaneDistanceProperty, value); }
        }

        public static readonly DependencyProperty NearPlaneDistanceProperty =
            DependencyProperty.Register("NearPlaneDistance", typeof(double), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(DefaultNearPlaneDistance, NearPlaneDistancePropertyChanged));

        protected static void NearPlaneDistancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (BaseCamera)d;
            var newValue = (double) e.NewValue;

            if (sender.CurrentCamera != null && !sender.CurrentCamera.IsFrozen && sender.CurrentCamera.NearPlaneDistance != newValue)
                sender.CurrentCamera.NearPlaneDistance = newValue;
        }


        public bool IsAutoViewport3DFindingEnabled
        {
            get { return (bool) GetValue(IsAutoViewport3DFindingEnabledProperty); }
            set { SetValue(IsAutoViewport3DFindingEnabledProperty, value); }
        }

        public static readonly DependencyProperty IsAutoViewport3DFindingEnabledProperty =
            DependencyProperty.Register("IsAutoViewport3DFindingEnabled", typeof(bool), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(true));

        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Viewport3D TargetViewport3D
        {
            get { return (Viewport3D) GetValue(TargetViewport3DProperty); }
            set { SetValue(TargetViewport3DProperty, value); }
        }

        public static readonly DependencyProperty TargetViewport3DProperty =
            DependencyProperty.Register(nameof(TargetViewport3D),
                typeof(Viewport3D),
                typeof (BaseCamera),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, TargetViewport3DPropertyChanged)
                );

        protected static void TargetViewport3DPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var camera = (BaseCamera)d;
            var oldViewport3D = e.OldValue as Viewport3D;
            var newViewport3D = e.NewValue as Viewport3D;

            camera.OnTargetViewport3DChanged(oldViewport3D, newViewport3D);

            camera.ForceRefresh(); // Force refresh so that new Viewport3D will have new camera assigned
            CameraPropertyChanged(d, e);

            if (camera.IsLoaded)
            {
                camera.RefreshCurrentCamera();
                camera.Refresh();
            }
        }


        public string TargetViewport3DName
        {
            get { return (string) GetValue(TargetViewport3DNameProperty); }
            set { SetValue(TargetViewport3DNameProperty, value); }
        }

        public static readonly DependencyProperty TargetViewport3DNameProperty =
            DependencyProperty.Register("TargetViewport3DName", typeof(string), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                                                                      TargetViewport3DNamePropertyChanged));

        private static void TargetViewport3DNamePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (BaseCamera)d;

            var name = (string)e.NewValue;

            if (string.IsNullOrEmpty(name))
            {
                sender.TargetViewport3D = null;
                return;
            }

            var viewport3D = ViewFinder.FindNamedElement<Viewport3D>(sender, name, 1, 2);
            if (viewport3D != null && sender.TargetViewport3D != viewport3D)
            {
                sender.TargetViewport3D = viewport3D;
                sender.TryToUpdate();
            }
        }



        public Vector3D Offset
        {
            get { return (Vector3D) GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.Register("Offset", typeof(Vector3D), typeof(BaseCamera),
                                        new FrameworkPropertyMetadata(new Vector3D(0, 0, 0), FrameworkPropertyMetadataOptions.AffectsRender, CameraPropertyChanged));


        public ProjectionCamera CurrentCamera
        {
            get
            {
                if (TargetViewport3D == null)
                    return null;

                return TargetViewport3D.Camera as ProjectionCamera;
            }
        }


        

        /// <summary>
        /// Gets or sets a value indicating if a design-time camera control is shown.
        /// </summary>
        public bool IsDesignTimeInfoIconShown
        {
            get { return (bool)GetValue(IsDesignTimeInfoIconShownProperty); }
            set { SetValue(IsDesignTimeInfoIconShownProperty, value); }
        }

        /// <summary>
        /// Identifies the IsDesignTimeInfoIconShown dependency property.
        /// </summary>
        public static readonly DependencyProperty IsDesignTimeInfoIconShownProperty =
            DependencyProperty.Register("IsDesignTimeInfoIconShown", typeof(bool), typeof(BaseCamera), new FrameworkPropertyMetadata(false, IsDesignTimeInfoIconShownPropertyChanged));

        protected static void IsDesignTimeInfoIconShownPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (BaseCamera)d;

            var isDesignTimeInfoIconShown = (bool)e.NewValue;

            if (isDesignTimeInfoIconShown)
            {
                // In design mode show design-time icon with description what this object do
                if (DesignerProperties.GetIsInDesignMode(sender))
                {
                    sender._showInfoElement = true;

                    sender.InitInfoElement();

                    // We modify Width and Height. The sizes can be changed
                    sender.Width = sender.infoElement.Width;
                    sender.Height = sender.infoElement.Height;
                    return;
                }
            }

            sender._showInfoElement = false;
            sender.Width = 0;
            sender.Height = 0;
        }

        /// <summary>
        /// Gets or sets a value that defines the type of automatically generated CameraLight that will be attached to TargetViewport3D and which will always shine from the direction where the camera looks.
        /// ShowCameraLight has the following values:
        /// - Off - no DirectionalLight is created
        /// - Auto - DirectionalLight is created only when TargetViewport3D does not have any lights (this is the default value).
        /// - Always - DirectionalLight is always created.
        /// </summary>
        [Category("Camera.Misc")]
        public ShowCameraLightType ShowCameraLight
        {
            get { return (ShowCameraLightType)GetValue(ShowCameraLightProperty); }
            set { SetValue(ShowCameraLightProperty, value); }
        }

        /// <summary>
        /// Identifies the ShowCameraLight dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowCameraLightProperty =
            DependencyProperty.Register("ShowCameraLight", typeof(ShowCameraLightType), typeof(BaseCamera), new FrameworkPropertyMetadata(ShowCameraLightType.Auto, FrameworkPropertyMetadataOptions.AffectsRender, CameraLightPropertyChanged));

        private static void CameraLightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var camera = (BaseCamera)d;
            if (camera._ignoreCameraLightChanged)
                return;

            camera._updateCameraLightOnce = true; // First updateCameraLight should be called also when camera IsEnabled = false

            if (camera.IsEnabled)
                camera.UpdateCameraLight();
        }

        /// <summary>
        /// Gets or sets the Light that is used as a camera light.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Light CameraLight
        {
            get { return (Light) GetValue(CameraLightProperty); }
            set { SetValue(CameraLightProperty, value); }
        }

        /// <summary>
        /// Identifies the CameraLight dependency property.
        /// </summary>
        public static readonly DependencyProperty CameraLightProperty =
            DependencyProperty.Register("CameraLight", typeof (Light), typeof (BaseCamera),
                                        new FrameworkPropertyMetadata((Light) null, FrameworkPropertyMetadataOptions.AffectsRender, CameraLightPropertyChanged));


        /// <summary>
        /// Gets the LookDirection from CurrentCamera if CurrentCamera is valid. Otherwise (0, 0, 1) is returned.
        /// </summary>
        public Vector3D LookDirection
        {
            get
            {
                if (CurrentCamera == null)
                    return Constants.ZAxis;

                return CurrentCamera.LookDirection;
            }
        }

        /// <summary>
        /// Gets the UpDirection from CurrentCamera if CurrentCamera is valid. Otherwise (0, 1, 0) is returned.
        /// </summary>
        public Vector3D UpDirection
        {
            get
            {
                if (CurrentCamera == null)
                    return Constants.YAxis;

                return CurrentCamera.UpDirection;
            }
        }

        /// <summary>
        /// Gets a AnimationController that enables us to start animations on this object (for example moving the camera)
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AnimationController AnimationController
        {
            get
            {
                if (animationController == null)
                    animationController = new AnimationController();

                return animationController;
            }
        }

        internal AnimationController animationController;

        #region CameraChanged

        /// <summary>
        /// Event that is raised when any property of camera is changed
        /// </summary>
        public event CameraChangedRoutedEventHandler CameraChanged
        {
            add { AddHandler(CameraChangedEvent, value); }
            remove { RemoveHandler(CameraChangedEvent, value); }
        }

        /// <summary>
        /// The routed event object that is used for CameraChanged event
        /// </summary>
        public static readonly RoutedEvent CameraChangedEvent =
            EventManager.RegisterRoutedEvent("CameraChanged", RoutingStrategy.Bubble, typeof(CameraChangedRoutedEventHandler), typeof(BaseCamera));

        public delegate void CameraChangedRoutedEventHandler(object sender, CameraChangedRoutedEventArgs e);

        #endregion

        #region PreviewCameraChanged

        /// <summary>
        /// Event that is raised when any property of camera is changed
        /// </summary>
        public event PreviewCameraChangedRoutedEventHandler PreviewCameraChanged
        {
            add { AddHandler(PreviewCameraChangedEvent, value); }
            remove { RemoveHandler(PreviewCameraChangedEvent, value); }
        }

        /// <summary>
        /// The routed event object that is used for PreviewCameraChanged event
        /// </summary>
        public static readonly RoutedEvent PreviewCameraChangedEvent =
            EventManager.RegisterRoutedEvent("PreviewCameraChanged", RoutingStrategy.Bubble, typeof(PreviewCameraChangedRoutedEventHandler), typeof(BaseCamera));

        public delegate void PreviewCameraChangedRoutedEventHandler(object sender, PreviewCameraChangedRoutedEventArgs e);

        #endregion

        #region IsValidChanged

        // ReSharper disable once InconsistentNaming
        private EventHandler _isValidChanged;

        /// <summary>
        /// IsValidChanged event is raised when camera position is changed from valid to invalid or vice vera
        /// </summary>
        public event EventHandler IsValidChanged
        {
            add { _isValidChanged += value; }
            remove { _isValidChanged -= value; }
        }

        #endregion


        internal BaseCamera()
        {
            isDirty = true;


            Loaded += delegate
                      {
                          _easingFunctionMultiplier = 1;

                          OnCameraLoaded();
                          IsEnabledChanged += OnIsEnabledChangedForDebuging;
                          Unloaded += OnUnloaded;
                      };

            IsEnabledChanged += IsEnabledChangedOnce;

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                VerticalAlignment = VerticalAlignment.Center;
                HorizontalAlignment = HorizontalAlignment.Center;
            }
            else
            {
                Bootstrapper.Initialize(this);

                // All BaseCamera objects are hidden from mouse events
                IsHitTestVisible = false;
            }


            isWorldToViewportMatrixDirty = true;
        }

        static BaseCamera()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseCamera), new FrameworkPropertyMetadata(typeof(BaseCamera)));

            defaultCameraLight = new DirectionalLight(Colors.White, new Vector3D(0, 0, -1));
            defaultCameraLight.Freeze();
        }


        public override void BeginInit()
        {
            if (isInitializing)
                return;

            isInitializing = true;
            base.BeginInit();
        }

        public override void EndInit()
        {
            if (isInitializing == false)
                return;

            isInitializing = false;

            if (isDirty)
            {
                var currentCamera = CurrentCamera;
                if (currentCamera != null && !currentCamera.IsFrozen)
                    UpdateCamera(currentCamera);
            }

            base.EndInit();
        }

        /// <summary>
        /// Method that is called after camera is loaded.
        /// It calls RefreshCurrentCamera and UpdateCamera
        /// </summary>
        protected virtual void OnCameraLoaded()
        {
            RefreshCurrentCamera();

            var currentCamera = CurrentCamera;
            if (currentCamera != null)
                UpdateCamera(currentCamera);
        }

        private void IsEnabledChangedOnce(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool) e.NewValue)
            {
                Refresh();

                if (_updateCameraLightOnce)
                {
                    RemoveCameraLightVisual3D();
                    UpdateCameraLight();
                }
                else
                {
                    if (CameraLight == null && ShowCameraLight != ShowCameraLightType.Never)
                        UpdateCameraLight();
                }
            }
            else
            {
                // IsEnabled changed to false
                if (CameraLight != null)
                    RemoveCameraLightVisual3D();
            }
        }

        /// <summary>
        /// RefreshCurrentCamera sets the TargetViewport3D to Viewport or SingleViewport if they are not set.
        /// Also it sets CurrentCamera to TargetViewport3D.Camera.
        /// It is called in OnCameraLoaded.
        /// </summary>
        protected virtual void RefreshCurrentCamera()
        {
            Viewport3D oldTargetViewport3D = TargetViewport3D;

            if (TargetViewport3D == null)
            {
                if (!string.IsNullOrEmpty(TargetViewport3DName))
                {
                    TargetViewport3D = ViewFinder.FindNamedElement<Viewport3D>(this, TargetViewport3DName, 1, 2);

                    if (TargetViewport3D == null)
                    {
                        FrameworkElement root;
                        if (DesignerProperties.GetIsInDesignMode(this))
                            root = ViewFinder.FindDesignRootElement(this);
                        else
                            root = ViewFinder.FindNearestRootContainer(this);

                        if (root != null)
                            TargetViewport3D = root.FindName(TargetViewport3DName) as Viewport3D;
                    }
                }
            }

            // For Viewport3D == null:
            // Check is camera is inside the same parent as Viewport3D
            // If yes, than set it automatically
            if (TargetViewport3D == null && IsAutoViewport3DFindingEnabled && string.IsNullOrEmpty(TargetViewport3DName))
            {
                var viewport3D = TryToFindViewport3DInSameParent();
                if (viewport3D == null)
                    viewport3D = ViewFinder.FindHostedElement<Viewport3D>(this);

                if (viewport3D != null)
                    TargetViewport3D = viewport3D;
            }

            if (TargetViewport3D != null)
            {
                if ((CurrentCamera == null) ||
                    CurrentCamera.IsFrozen ||
                    (CameraType == CameraTypes.OrthographicCamera && CurrentCamera is PerspectiveCamera) ||
                    (CameraType == CameraTypes.PerspectiveCamera && CurrentCamera is OrthographicCamera))
                {
                    CreateNewCamera(TargetViewport3D);
                }
                else
                {
                    var projectionCamera = CurrentCamera;

                    var perspectiveCamera = projectionCamera as PerspectiveCamera;
                    if (perspectiveCamera != null)
                    {
                        if (perspectiveCamera.FieldOfView != FieldOfView)
                            perspectiveCamera.FieldOfView = FieldOfView;
                    }
                    else
                    {
                        var orthoCamera = projectionCamera as OrthographicCamera;
                        if (orthoCamera != null)
                        {
                            if (orthoCamera.Width != CameraWidth)
                                orthoCamera.Width = CameraWidth;
                        }
                    }

                    if (projectionCamera.NearPlaneDistance != NearPlaneDistance)
                        projectionCamera.NearPlaneDistance = NearPlaneDistance;

                    if (projectionCamera.FarPlaneDistance != FarPlaneDistance)
                        projectionCamera.FarPlaneDistance = FarPlaneDistance;
                }

                if (oldTargetViewport3D != null && oldTargetViewport3D != TargetViewport3D)
                    RemoveDebugArrowAdorner(oldTargetViewport3D);

                ProcessCameraForDebugging();
            }
        }

        /// <summary>
        /// TryToFindViewport3DInSameParent internal method is used to automatically find Viewport3D.
        /// </summary>
        /// <returns>Viewport3D when is found in the parent element</returns>
        private Viewport3D TryToFindViewport3DInSameParent()
        {
            // Check if current parent is a Panel with Viewport3D as children.

            // Note:
            // This method will only support the following setups (when this is the only Camera in Panel):
            //        1) Panel.Children.Add(Viewport3D)
            //        2) Panel.Children.Add(Border{Viewport3D})

            var panel = Parent as Panel;
            if (panel == null)
                return null;


            foreach (UIElement child in panel.Children)
            {
                if (child is Viewport3D)
                    return (Viewport3D) child;

                if (child is Border)
                {
                    UIElement borderChild = ((Border) child).Child;

                    if (borderChild is Viewport3D)
                        return (Viewport3D) borderChild;

                    if (borderChild != null && borderChild.GetType().Name == "ElvozoOffscreenViewport3D")
                    {
                        Viewport3D viewport3D = DxViewportHelper.FindViewport3D(borderChild);
                        if (viewport3D != null)
                            return viewport3D;
                    }
                }

                if (child.GetType().Name == "ElvozoOffscreenViewport3D")
                {
                    Viewport3D viewport3D = DxViewportHelper.FindViewport3D(child);
                    if(viewport3D != null )
                        return viewport3D;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Refresh method reinitialize all relevant properties according to the PerspectiveCamera properties
        /// </summary>
        public void Refresh()
        {
            ForceRefresh();

            RefreshCurrentCamera();

            var originalUpdateCameraLightOnce = _updateCameraLightOnce;
            UpdateCamera(CurrentCamera); // also calls UpdateCameraLight

            if (!originalUpdateCameraLightOnce)
                UpdateCameraLight();
        }

        public void CreateFrom(Camera originalCamera)
        {
            if (originalCamera == null)
                return;

            BeginInit();
            BaseCreateFrom(originalCamera);
            EndInit();
        }


        /// <summary>
        /// Gets the camera position in world space coordinates.
        /// </summary>
        /// <returns>Point3D - camera position</returns>
        public Point3D GetCameraPosition()
        {
            var currentCamera = CurrentCamera;
            if (currentCamera == null)
                return new Point3D();

            if (isDirty && !currentCamera.IsFrozen)
                UpdateCamera(currentCamera);

            return currentCamera.Position;
        }




        /// <summary>
        /// Rotate the camera by the specified change.
        /// The heading specifies the rotation around the vertical axis
        /// and the attitude specified the rotation around the camera right axis.
        /// </summary>
        /// <param name="headingChangeInSecond">Rotation around the vertical axis</param>
        /// <param name="attitudeChangeInSecond">Rotation around the camera right axis</param>
        public void StartRotation(double headingChangeInSecond, double attitudeChangeInSecond)
        {
            StartRotation(headingChangeInSecond, attitudeChangeInSecond, 0, null);
        }

        /// <summary>
        /// Rotate the camera by the specified change.
        /// The heading specifies the rotation around the vertical axis
        /// and the attitude specified the rotation around the camera right axis.
        /// 
        /// The rotation can be accelerated or decelerated by providing accelerationSpeed.
        /// 
        /// </summary>
        /// <remarks>
        ///  In addition easingFunction can be specified to specify how the rotation will be accelerared.
        /// </remarks>
        /// <param name="headingChangeInSecond">Rotation around the vertical axis</param>
        /// <param name="attitudeChangeInSecond">Rotation around the camera right axis</param>
        /// <param name="accelerationSpeed">Speed that is used to accelerate the rotation. Larger accelerationSpeed number will extend the time that the rotation will take to reach the full speed. 
        /// If 0 is specified, the rotation speed will be immediately set to the full speed.</param>
        /// <param name="easingFunction">EasingFunctionDelegate that will be used to calculate relative rotation speed at acceleration time (from 0 to 1). If not specified a simple linear function is used.</param>
        public void StartRotation(double headingChangeInSecond, double attitudeChangeInSecond, double accelerationSpeed, EasingFunctionDelegate easingFunction)
        {
            if (accelerationSpeed < 0)
                throw new ArgumentOutOfRangeException("accelerationSpeed", "accelerationSpeed cannot be negative");


            _headingChange = headingChangeInSecond;
            _attitudeChange = attitudeChangeInSecond;
            _acceleration = accelerationSpeed;


            if (accelerationSpeed <= 0)
            {
                _easingFunctionMultiplier = 1;
                _easingFunction = null;
            }
            else
            {
                _easingFunction = easingFunction;

                if (_easingFunctionMultiplier > 0 && _easingFunctionMultiplier < 1)
                {
                    var totalDuration = TimeSpan.FromSeconds(CalculateRotationDurationForCurrentSpeed());
                    var elapsed = DateTime.Now - _easingFunctionStartTime; // we need to start rotation at current rotation speed
                    _easingFunctionStartTime = DateTime.Now - (totalDuration - elapsed);
                }
                else
                    _easingFunctionStartTime = DateTime.Now;
            }

            if (IsRotating)
                StopRotation();

            if (AnimationController.IsAnimationStarted)
                AnimationController.StopAnimation();

            // First we set the last rendering time so the first animation (zoom in/out when arrow keys are pressed) is valid
            _lastRenderingTime = DateTime.Now; 


            IsRotating = true;

            OnIsRotatingChanged();

            SubscribeRenderingEvent();
        }

        public bool IsRotating { get; private set; }

        public event EventHandler IsRotatingChanged;

        /// <summary>
        /// Stop camera rotation that was start with StartRotation method.
        /// </summary>
        public void StopRotation()
        {
            StopRotation(0, null);
        }

        /// <summary>
        ///  Stop camera rotation that was start with StartRotation method and smoothly decelerate the rotation with specified deceleration.
        ///  </summary>
        ///  <remarks>
        ///  In addition easingFunction can be specified to specify how the deceleration will be made.
        ///  </remarks>
        /// <param name="decelerationSpeed">Speed that is used to decelerate the rotation. 
        /// Larger decelerationSpeed number will extend the time that the rotation will take to reach the full stop. 
        /// If 0 is specified, the rotation will be immediately stopped.</param>
        /// <param name="easingFunction">EasingFunctionDelegate that will be used to calculate relative rotation speed at acceleration time (from 0 to 1). If not specified a simple linear function is used.</param>
        public void StopRotation(double decelerationSpeed, EasingFunctionDelegate easingFunction)
        {
            if (decelerationSpeed < 0)
                throw new ArgumentOutOfRangeException("decelerationSpeed", "decelerationSpeed cannot be negative");

            if (!IsRotating)
                return;

            if (decelerationSpeed <= 0)
            {
                _easingFunction = null;

                IsRotating = false;
                UnsubscribeRenderingEvent();

                OnIsRotatingChanged();
                _easingFunctionMultiplier = 1;
                return;
            }

            if (_easingFunctionMultiplier > 0 && _easingFunctionMultiplier < 1)
            {
                // During acceleration, we need to change the change speeds so the current speeds will become base for the deceleration
                // For example: If movement is accelerated to half of the speed the camera was moving at a full speed, then after decelerationSpeed, the camera will smoothly stop.
                _headingChange *= _easingFunctionMultiplier;
                _attitudeChange *= _easingFunctionMultiplier;
            }

            _easingFunctionStartTime = DateTime.Now;
            _acceleration = -decelerationSpeed;
            _easingFunction = easingFunction;
        }

        internal void PauseRotationUpdates()
        {
            _ignoreOnRendering = true;
        }

        internal void ResumeRotationUpdates()
        {
            _ignoreOnRendering = false;
        }

        protected virtual void SubscribeRenderingEvent()
        {
            if (_isRenderingSubscribed)
                return;

            CompositionRenderingHelper.Instance.Subscribe(this);
            _isRenderingSubscribed = true;
        }

        protected virtual void UnsubscribeRenderingEvent()
        {
            if (!_isRenderingSubscribed)
                return;

            // don't unsubscribe when IsRotating (for example in RotateAroundPoint method)
            if (IsRotating)
                return;

            CompositionRenderingHelper.Instance.Unsubscribe(this);
            _isRenderingSubscribed = false;
        }


        void ICompositionRenderingSubscriber.OnRendering(EventArgs eventArgs)
        {
            OnRendering();
        }


        protected virtual void OnRendering()
        {
            if (!IsRotating)
                return;

            var renderingTime = DateTime.Now;

            if (!_ignoreOnRendering)
            {
                double headingChange, attitudeChange;
                CalculateCurrentRotationAngles(out headingChange, out attitudeChange);

                // it could happen that event after we have calculated that we need to stop rotation (because IsRotating == false)
                // so we need to check IsRotating again.
                if (IsRotating)
                {
                    if (headingChange != 0 || attitudeChange != 0 || double.IsNaN(headingChange) || double.IsNaN(attitudeChange))
                    {
                        BeginInit();
                        RotateCamera(headingChange, attitudeChange);
                        EndInit();
                    }
                }
            }

            _lastRenderingTime = renderingTime;
        }


        /// <summary>
        /// Method that will rotate camera according to provided rotation parameters.
        /// </summary>
        /// <param name="headingChange">Change of the rotation around the y axis</param>
        /// <param name="attitudeChange">Change of the rotation around the horizontal axis</param>
        public abstract void RotateCamera(double headingChange, double attitudeChange);


        /// <summary>
        /// Called from rendering event. This methods calculates headingChange and attitudeChange from user provided values, last rendering time and acceleration easing.
        /// <para>See also: StartRotation and StopRotation methods</para>
        /// </summary>
        /// <param name="headingChange">Out headingChange</param>
        /// <param name="attitudeChange">out attitudeChange</param>
        private void CalculateCurrentRotationAngles(out double headingChange, out double attitudeChange)
        {
            var renderingTime = DateTime.Now;

            var lastRenderingInterval = (renderingTime - _lastRenderingTime).TotalSeconds;

            if(_acceleration != 0)
            {
                // Calculate how long try accelerated rotation will take:
                double totalAccelerationDuration = CalculateRotationDurationForCurrentSpeed();

                double totalEasingFunctionDuration = (renderingTime - _easingFunctionStartTime).TotalSeconds;
                if (totalEasingFunctionDuration < 0.00001) // For double.Epsilon compare with == 0 returns false
                {
                    headingChange = 0;
                    attitudeChange = 0;
                    return;
                }

                if (totalEasingFunctionDuration > totalAccelerationDuration)
                    _easingFunctionMultiplier = 1;
                else
                {
                    _easingFunctionMultiplier = totalEasingFunctionDuration / totalAccelerationDuration;

                    if (_easingFunction != null)
                        _easingFunctionMultiplier = _easingFunction(_easingFunctionMultiplier);
                }

                if (_acceleration < 0)
                {
                    // If _acceleration < 0 (decelerating after StopRotation) then calculate multiplied value so it will start at full speed and decelerate to 0
                    _easingFunctionMultiplier = 1 - _easingFunctionMultiplier;

                    if (_easingFunctionMultiplier < 0.01)
                        StopRotation();
                }

                if(_easingFunctionMultiplier < 0 || double.IsNaN(_easingFunctionMultiplier))
                    _easingFunctionMultiplier = 0;
            }
            else
            {
                _easingFunctionMultiplier = 1;
            }
            

            double totalChange = lastRenderingInterval * _easingFunctionMultiplier;

            double totalHeadingChange = (_headingChange * totalChange);
            
            headingChange = totalHeadingChange;

            double totalAttitudeChange = (_attitudeChange * totalChange);

            attitudeChange = totalAttitudeChange;
        }

        private double CalculateRotationDurationForCurrentSpeed()
        {
            return (Math.Sqrt(_headingChange * _headingChange + _attitudeChange * _attitudeChange) / Math.Abs(_acceleration));
        }
        

        protected void OnIsRotatingChanged()
        {
            if(IsRotatingChanged != null)
                IsRotatingChanged(this, null);
        }


        
        /// <summary>
        /// UpdateCameraLight checks the settings and updates the CameraLight and its Visual3D.
        /// </summary>
        protected void UpdateCameraLight()
        {
            // Camera light is visible only when TargetViewport3D is defined
            if (TargetViewport3D == null)
                return;

            bool showCameraLightVisual3D;

            ShowCameraLightType showCameraLightType = ShowCameraLight;

            if (showCameraLightType == ShowCameraLightType.Always)
            {
                showCameraLightVisual3D = true;
            }
            else if (showCameraLightType == ShowCameraLightType.Auto)
            {
                showCameraLightVisual3D = ViewportHelpers.FindDescendant<Light>(TargetViewport3D, a => a is Light && a != CameraLight) == null; // the camera's own light does not count
            }
            else
            {
                showCameraLightVisual3D = false;
            }

            if (showCameraLightVisual3D)
            {
                var cameraLight = CameraLight;

                if (cameraLight == null || _currentCameraLightVisual3D == null)
                {
                    // we need to create new CameraLight
                    CreateCameraLightVisual3D();
                }
                else
                {
                    var visual3DChildren = TargetViewport3D.Children;

                    if (!visual3DChildren.Contains(_currentCameraLightVisual3D))
                        visual3DChildren.Add(_currentCameraLightVisual3D);

                    if (_currentCameraLightVisual3D.Content != cameraLight)
                        _currentCameraLightVisual3D.Content = cameraLight;

                    // Update light direction
                    UpdateCameraLightData();
                }
            }
            else
            {
                // We need to remove current camera light (if there is any)
                RemoveCameraLightVisual3D();
            }

            _updateCameraLightOnce = false;
        }

        
        /// <summary>
        /// UpdateCameraLightData sets the direction of a DirectionalLight CameraLight to the LookDirection of the CurrentCamera.
        /// Derived classes can override this method to update the CameraLight in some other way.
        /// </summary>
        protected virtual void UpdateCameraLightData()
        {
            var directionalCameraLight = CameraLight as DirectionalLight;
            if (directionalCameraLight != null)
            {
                if (directionalCameraLight.Direction != CurrentCamera.LookDirection)
                {
                    _ignoreCameraLightChanged = true;
                    directionalCameraLight.Direction = CurrentCamera.LookDirection;
                    _ignoreCameraLightChanged = false;
                }
            }
        }


        /// <summary>
        /// Remove CurrentCameraLightVisual3D from Viewport3D.
        /// </summary>
        private void RemoveCameraLightVisual3D()
        {
            _ignoreCameraLightChanged = true;
            CameraLight = null;
            _ignoreCameraLightChanged = false;

            _ignoreRemoveCameraLight = false;

            if (_currentCameraLightVisual3D == null)
                return;

            if (TargetViewport3D != null && TargetViewport3D.Children.Contains(_currentCameraLightVisual3D))
                TargetViewport3D.Children.Remove(_currentCameraLightVisual3D); // Remove previous camera light

            _currentCameraLightVisual3D.Content = null;
            _currentCameraLightVisual3D = null;
        }

        /// <summary>
        /// Create camera light ContentVisual3D from CameraLight or the default camera light.
        /// </summary>
        private void CreateCameraLightVisual3D()
        {
            if (TargetViewport3D == null)
                return;


            if (CameraLight == null)
            {
                _ignoreCameraLightChanged = true;
                CameraLight = defaultCameraLight.Clone();
                _ignoreCameraLightChanged = false;
            }

            if (_currentCameraLightVisual3D == null)
            {
                _currentCameraLightVisual3D = new ContentVisual3D("CameraLight");
                _currentCameraLightVisual3D.Content = CameraLight;

                _currentCameraLightVisual3D.ParentChanged += CurrentCameraLightVisual3DOnParentChanged;
            }
            else if (_currentCameraLightVisual3D.Content != CameraLight)
            {
                _currentCameraLightVisual3D.Content = CameraLight;
            }

            if (TargetViewport3D != null && !TargetViewport3D.Children.Contains(_currentCameraLightVisual3D))
                TargetViewport3D.Children.Add(_currentCameraLightVisual3D);

            _ignoreRemoveCameraLight = true;

            UpdateCameraLightData();
        }

        private void CurrentCameraLightVisual3DOnParentChanged(object sender, ParentChangedEventArgs args)
        {
            if (args.NewParent == null)
            {
                // Remove method changed the Parent of _currentCameraLightVisual3D
                if (_currentCameraLightVisual3D != null)
                {
                    if (_ignoreRemoveCameraLight && TargetViewport3D != null && IsEnabled)
                        TargetViewport3D.Children.Add(_currentCameraLightVisual3D);
                }
            }
        }


        private void RenderingAfterTargetViewport3DChanged(object sender, EventArgs e)
        {
            // The below code is needed during design time.
            if(TargetViewport3D != null)
            {
                if (_currentCameraLightVisual3D != null)
                {
                    if (!TargetViewport3D.Children.Contains(_currentCameraLightVisual3D))
                    {
                        TargetViewport3D.Children.Add(_currentCameraLightVisual3D);
                        UpdateCameraLightData();
                    }
                }
            }
        }

        protected virtual void OnTargetViewport3DChanged(Viewport3D oldViewport3D, Viewport3D newViewport3D)
        {
            if (IsDesignTime)
            {
                // When changing scene in design mode, the Camera light can be lost.
                // Because of this we start listening for LayoutUpdated event to re-add ContentVisual3D containing Camera light to Viewport3D.Children when needed.

                if (oldViewport3D != null)
                {
                    oldViewport3D.LayoutUpdated -= RenderingAfterTargetViewport3DChanged;

                    if (_currentCameraLightVisual3D != null && oldViewport3D.Children.Contains(_currentCameraLightVisual3D))
                        oldViewport3D.Children.Remove(_currentCameraLightVisual3D);
                }

                if (newViewport3D != null)
                {
                    newViewport3D.LayoutUpdated += RenderingAfterTargetViewport3DChanged;
                }
            }
        }
        
        /// <summary>
        /// BaseCreateFrom copy all properties from the passed originalCamera to this BaseCamera.
        /// </summary>
        protected virtual void BaseCreateFrom(Camera originalCamera)
        {
            var projectionCamera = originalCamera as ProjectionCamera;

            if (projectionCamera != null)
            {
                if (originalCamera is PerspectiveCamera)
                {
                    CameraType = CameraTypes.PerspectiveCamera;
                    FieldOfView = ((PerspectiveCamera) originalCamera).FieldOfView;
                }
                else if (originalCamera is OrthographicCamera)
                {
                    CameraType = CameraTypes.OrthographicCamera;
                    CameraWidth = ((OrthographicCamera) originalCamera).Width;
                }
                else
                    throw new NotSupportedException("OrthographicCamera or PerspectiveCamera are the only two supported cameras");

                FarPlaneDistance = projectionCamera.FarPlaneDistance;
                NearPlaneDistance = projectionCamera.NearPlaneDistance;
            }

            Offset = new Vector3D();
        }

        
        /// <summary>
        /// Get WPF camera LookDirection and UpDirection from passed Camera
        /// </summary>
        /// <param name="camera">Camera from which the LookDirection and UpDirection will be read.</param>
        /// <param name="lookDirection">out - LookDirection of the passed camera</param>
        /// <param name="upDirection">out - UpDirection of the passed camera</param>
        protected void GetWPFCameraDirections(Camera camera, out Vector3D lookDirection, out Vector3D upDirection)
        {
            var projectionCamera = camera as ProjectionCamera;
            if (projectionCamera != null)
            {
                lookDirection = projectionCamera.LookDirection;
                upDirection = projectionCamera.UpDirection;
            }
            else
            {
                lookDirection = new Vector3D(0, 0, -1);
                upDirection = Constants.UpVector;
            }
        }


        /// <summary>
        /// Get the camera position in world coordinates
        /// </summary>
        /// <param name="camera">WPF camera</param>
        /// <returns>Point3D - camera position</returns>
        protected Point3D GetWPFCameraPosition(Camera camera)
        {
            Point3D cameraPosition;

            var projectionsCamera = camera as ProjectionCamera;
            if (projectionsCamera != null)
                cameraPosition = projectionsCamera.Position;
            else
                cameraPosition = new Point3D();


            return cameraPosition;
        }

        /// <summary>
        /// Force refresh of the camera.
        /// Any CameraLight will also be removed to force recreation of new default CameraLight.
        /// </summary>
        protected virtual void ForceRefresh()
        {
            isDirty = true;
            RemoveCameraLightVisual3D();
            _updateCameraLightOnce = true;
        }

        /// <summary>
        /// UpdateCamera collects all the properties from the BaseCamera object into the WPF cameraToUpdate.
        /// </summary>
        /// <param name="cameraToUpdate">WPF camera that will be updated with the properties from BaseCamera class.</param>
        protected virtual void UpdateCamera(ProjectionCamera cameraToUpdate)
        {
            if (cameraToUpdate == null || cameraToUpdate.IsFrozen || !IsEnabled)
                return;

            BeginCameraUpdate();

            cameraToUpdate.NearPlaneDistance = NearPlaneDistance;
            cameraToUpdate.FarPlaneDistance = FarPlaneDistance;

            var perspectiveCamera = cameraToUpdate as PerspectiveCamera;
            if (perspectiveCamera != null)
                perspectiveCamera.FieldOfView = FieldOfView;

            var orthographicCamera = cameraToUpdate as OrthographicCamera;
            if (orthographicCamera != null)
                orthographicCamera.Width = CameraWidth;


            isDirty = false;
            isWorldToViewportMatrixDirty = true;

            if (_updateCameraLightOnce)
                UpdateCameraLight(); // Also sets _updateCameraLightOnce = false;

            EndCameraUpdate();
        }

        protected void BeginCameraUpdate()
        {
            _camerasToUpdate++;
        }

        protected void EndCameraUpdate()
        {
            if (_camerasToUpdate == 0)
            {
                OnCameraChanged();

                _camerasToUpdate = -1;
                if (_isValidChanged != null)
                {
                    var newIsValid = IsValid();
                    if (newIsValid != _lastIsValid)
                    {
                        _lastIsValid = newIsValid;
                        _isValidChanged(this, null);
                    }
                }
            }
            else
                _camerasToUpdate--;
        }

        protected virtual void OnIsValidChanged(object sender, EventArgs e)
        {
        }

        protected void SubscribeToIsValidChanged()
        {
            if (isValidChangedSubscribeCount == 0)
                IsValidChanged += OnIsValidChanged;

            isValidChangedSubscribeCount++;
        }

        protected void UnsubscribeFromIsValidChanged()
        {
            isValidChangedSubscribeCount--;

            if (isValidChangedSubscribeCount == 0)
                IsValidChanged -= OnIsValidChanged;
        }

        /// <summary>
        /// Creates new PerspectiveCamera or OrthographicCamera (from CameraType) and set the specified camera to the passed viewport3D
        /// </summary>
        /// <param name="viewport3D">The viewport3D to which the new camera is set.</param>
        protected virtual void CreateNewCamera(Viewport3D viewport3D)
        {
            CreateNewCamera(viewport3D, CameraType);
        }

        /// <summary>
        /// Creates new PerspectiveCamera or OrthographicCamera (depends on cameraType) and set the specified camera to the passed viewport3D
        /// </summary>
        /// <param name="viewport3D">The viewport3D to which the new camera is set.</param>
        /// <param name="cameraType">PerspectiveCamera or OrthographicCamera will be created</param>
        protected virtual void CreateNewCamera(Viewport3D viewport3D, CameraTypes cameraType)
        {
            var projectionCamera = CreateNewCamera(cameraType);

            viewport3D.Camera = projectionCamera;
        }


        /// <summary>
        /// CreateNewCamera method creates a new PerspectiveCamera or OrthographicCamera based on the cameraType.
        /// </summary>
        /// <param name="cameraType">PerspectiveCamera or OrthographicCamera will be created</param>
        /// <returns>new ProjectionsCamera</returns>
        protected virtual ProjectionCamera CreateNewCamera(BaseCamera.CameraTypes cameraType)
        {
            ProjectionCamera newProjectionCamera;

            if (cameraType == CameraTypes.PerspectiveCamera)
                newProjectionCamera = new PerspectiveCamera() { FieldOfView = FieldOfView };
            else if (cameraType == CameraTypes.OrthographicCamera)
                newProjectionCamera = new OrthographicCamera() { Width = CameraWidth };
            else
                return null; // The only two cameras supported for now are PerspectiveCamera and OrthographicCamera

            newProjectionCamera.FarPlaneDistance = FarPlaneDistance;
            newProjectionCamera.NearPlaneDistance = NearPlaneDistance;

            return newProjectionCamera;
        }


        /// <summary>
        /// TryToUpdate method updates camera if the camera is fully initialized and IsDirty == false.
        /// <para>If the camera is not yet fully initialized then IsDirty = true so the camera will be updated at the end of initialization.</para>
        /// </summary>
        protected void TryToUpdate()
        {
            if (!isInitializing && CurrentCamera != null && !CurrentCamera.IsFrozen)
                UpdateCamera(CurrentCamera);
            else
                isDirty = true;
        }

        /// <summary>
        /// Event handler that is called when any camera property (except CameraType or FieldOfView) is changed to update the underlying camera object.
        /// </summary>
        protected static void CameraPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (BaseCamera)d;
            if (sender._ignoreModifyingProperties)
                return;

            if (sender.OnPreviewCameraChanged(e))
            {
                sender._ignoreModifyingProperties = true;
                sender.SetValue(e.Property, e.OldValue);
                sender._ignoreModifyingProperties = false;
                return;
            }

            sender.TryToUpdate();
        }

        /// <summary>
        /// OnPreviewCameraChanged method returns true if the current camera change should be ignored.
        /// </summary>
        protected bool OnPreviewCameraChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_previewCameraChangedRoutedEventArgs == null)
                _previewCameraChangedRoutedEventArgs = new PreviewCameraChangedRoutedEventArgs(e.Property, e.OldValue, e.NewValue);
            else
                _previewCameraChangedRoutedEventArgs.SetChangeInfo(e.Property, e.OldValue, e.NewValue);

            _previewCameraChangedRoutedEventArgs.RoutedEvent = PreviewCameraChangedEvent;
            RaiseEvent(_previewCameraChangedRoutedEventArgs);

            bool isHandled = _previewCameraChangedRoutedEventArgs.Handled;

            _previewCameraChangedRoutedEventArgs.SetChangeInfo(null, null, null);

            return isHandled;
        }

        /// <summary>
        /// OnCameraChanged method raises CameraChanged event.
        /// </summary>
        protected virtual void OnCameraChanged()
        {
            // Also update CameraLightData
            UpdateCameraLightData();


            if (CurrentCamera != null)
            {
                if (_cameraChangedRoutedEventArgs == null)
                    _cameraChangedRoutedEventArgs = new CameraChangedRoutedEventArgs(this, CurrentCamera);
                else
                    _cameraChangedRoutedEventArgs.SetChangeInfo(this, CurrentCamera);

                RaiseEvent(_cameraChangedRoutedEventArgs);
            }
        }


        /// <summary>
        /// GetCameraPlaneOrientation method is used to get camera plane normal vector and width and height vectors.
        /// </summary>
        /// <param name="planeNormalVector3D">Vector3D that will be set to camera normal vector</param>
        /// <param name="widthVector3D">Vector3D that will be set to camera width plan vector</param>
        /// <param name="heightVector3D">Vector3D that will be set to camera height plan vector</param>
        public void GetCameraPlaneOrientation(out Vector3D planeNormalVector3D, out Vector3D widthVector3D, out Vector3D heightVector3D)
        {
            GetCameraPlaneOrientation(CurrentCamera, out planeNormalVector3D, out widthVector3D, out heightVector3D);
        }


        /// <summary>
        /// GetCameraPlaneOrientation method is used to get camera plane normal vector and width and height vectors.
        /// </summary>
        /// <param name="projectionCamera">Camera that are used to get the plane vectors.</param>
        /// <param name="planeNormalVector3D">Vector3D that will be set to camera normal vector</param>
        /// <param name="widthVector3D">Vector3D that will be set to camera width plan vector</param>
        /// <param name="heightVector3D">Vector3D that will be set to camera height plan vector</param>
        public static void GetCameraPlaneOrientation(ProjectionCamera projectionCamera, out Vector3D planeNormalVector3D, out Vector3D widthVector3D, out Vector3D heightVector3D)
        {
            Vector3D lookDirection;

            if (projectionCamera != null)
            {
                lookDirection = projectionCamera.LookDirection;
                lookDirection.Normalize();

                heightVector3D = projectionCamera.UpDirection;
                heightVector3D.Normalize();
            }
            else
            {
                 lookDirection = new Vector3D(0, 0, -1);
                 heightVector3D = Constants.UpVector;
            }

            planeNormalVector3D = new Vector3D(-lookDirection.X, -lookDirection.Y, -lookDirection.Z);
            widthVector3D = Vector3D.CrossProduct(lookDirection, heightVector3D);
        }


        protected override Size MeasureOverride(Size availableSize)
        {
            if (_showInfoElement)
            {
                if (!_isInfoElementInitialized)
                    InitInfoElement();

                if(infoElement == null)
                    return new Size(0, 0);

                infoElement.Measure(availableSize);
                return infoElement.DesiredSize;
            }

            return base.MeasureOverride(availableSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_showInfoElement)
            {
                if (infoElement == null)
                    return new Size(0, 0);


                infoElement.Arrange(new Rect(new Point(), infoElement.DesiredSize));
                return new Size(infoElement.ActualWidth, infoElement.ActualHeight);
            }

            return base.ArrangeOverride(finalSize);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!_showInfoElement || infoElement == null)
                return;

            var image = (System.Windows.Controls.Image) infoElement;
            drawingContext.DrawImage(image.Source, new Rect(0, 0, image.Width, image.Height));
        }

        
        /// <summary>
        /// InitInfoElement method creates an Image with the camera info icon that is shown at design time.
        /// </summary>
        protected virtual void InitInfoElement()
        {
            if(_isInfoElementInitialized)
                return;

            if (infoElement == null)
            {
                string path = GetInfoImageName();
                if (path != null)
                {
                    path = @"pack://application:,,,/Elvozo.PowerToys;component/" + path;

                    try
                    {
                        var imageUri = new Uri(path);

                        var image = new System.Windows.Controls.Image();
                        image.Width = 45;
                        image.Height = 40;
                        image.SnapsToDevicePixels = true;
                        image.Source = new BitmapImage(imageUri);
                        infoElement = image;
                    }
                    catch
                    {
                        infoElement = null;
                    }
                }
            }

            _isInfoElementInitialized = true;
        }

        internal virtual string GetInfoImageName()
        {
            return null;
        }

            /// <summary>
            /// The Points3DTo2D method projects a collection of 3D points from the provided points collection to their
            /// corresponding 2D screen coordinates based on the camera's parameters and using the provided 3d transform.
            /// The result 2D screen points are written to the provided points2D array.
            /// </summary>
            /// <param name="points3D">Collection of 3D points to be projected onto 2D screen space.</param>
            /// <param name="points2D">Output array where the resulting 2D coordinates are stored.</param>
            /// <param name="transform">Optional Transform3D to transform the points in 3D space. If Transform is not provided or is identity, the points are projected directly.</param>
            /// <param name="useParallelFor">A boolean representing whether to use parallel processing to speed-up execution for bigger number of 3d points.</param>
            /// <returns>A boolean indicating whether the projection was successful. Returns false if points3D is null or if the camera cannot be refreshed.</returns>
            /// <exception cref="ArgumentException">Thrown if the size of points2D is smaller than points3D or points2D is null.</exception>
        public bool Points3DTo2D(IList<Point3D> points3D, Point[] points2D, Transform3D transform = null, bool useParallelFor = false)
        {
            if (points3D == null)
                return false;

            if (points2D == null || points2D.Length < points3D.Count)
                throw new ArgumentException("points2D must be initialized to point3DList size");

            UpdateWorldToViewportMatrix();
            if (!isworldToViewportMatrixValid)
            {
                Refresh();
                UpdateWorldToViewportMatrix();
            }

            if (!isworldToViewportMatrixValid)
                return false;

            var points3DCount = points3D.Count;

            if (transform != null && !transform.Value.IsIdentity)
            {
                var transformMatrix = transform.Value;

                if (useParallelFor)
                {
                    Parallel.For(0, points3DCount, i =>
                    {
                        var point4D = ((Point4D)points3D[i]) * transformMatrix * worldToViewportMatrix;
                        
                        if(point4D.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
                    });
                }
                else
                {
                    Point4D p;
                    for (int i = 0; i < points3D.Count; i++)
                    {
                        p = ((Point4D)points3D[i]) * transformMatrix * worldToViewportMatrix;

                        if (p.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(p.X / p.W, p.Y / p.W);
                    }
                }
            }
            else
            {
                if (useParallelFor)
                {
                    Parallel.For(0, points3DCount, i =>
                    {
                        var point4D = (Point4D)points3D[i] * worldToViewportMatrix;

                        if(point4D.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
                    });
                }
                else
                {
                    for (int i = 0; i < points3DCount; i++)
                    {
                        Point4D p = (Point4D)points3D[i] * worldToViewportMatrix;

                        if (p.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(p.X / p.W, p.Y / p.W);
                    }
                }
            }

            return true;
        }

            /// <summary>
            /// The Points3DTo2D method projects an array of 3D points to their corresponding 2D screen coordinates based on the camera's parameters and using the provided 3D transform.
            /// The result 2D screen points are written to the provided points2D array.
            /// </summary>
            /// <param name="points3D">Array of 3D points to be projected onto 2D screen space.</param>
            /// <param name="points2D">Output array where the resulting 2D coordinates are stored.</param>
            /// <param name="transform">Optional Transform3D to transform the points in 3D space. If Transform is not provided or is identity, the points are projected directly.</param>
            /// <param name="useParallelFor">A boolean representing whether to use parallel processing to speed-up execution for bigger number of 3d points.</param>
            /// <returns>A boolean indicating whether the projection was successful. Returns false if points3D is null or if the camera cannot be refreshed.</returns>
            /// <exception cref="ArgumentException">Thrown if the size of points2D array is smaller than points3D or points2D is null.</exception>
            public bool Points3DTo2D(Point3D[] points3D, Point[] points2D, Transform3D transform = null, bool useParallelFor = false)
        {
            if (points3D == null)
                return false;
            
            if (points2D == null || points2D.Length < points3D.Length)
                throw new ArgumentException("points2D must be initialized to point3D array size!");

            UpdateWorldToViewportMatrix();
            if (!isworldToViewportMatrixValid)
            {
                Refresh();
                UpdateWorldToViewportMatrix();
            }

            if (!isworldToViewportMatrixValid)
                return false;

            var points3DCount = points3D.Length;


            if (transform != null && !transform.Value.IsIdentity)
            {
                var transformMatrix = transform.Value;

                if (useParallelFor)
                {
                    Parallel.For(0, points3DCount, i =>
                    {
                        var point4D = ((Point4D)points3D[i]) * transformMatrix * worldToViewportMatrix;
                        
                        if(point4D.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
                    });
                }
                else
                {
                    Point4D p;
                    for (var i = 0; i < points3D.Length; i++)
                    {
                        p = ((Point4D)points3D[i]) * transformMatrix * worldToViewportMatrix;

                        if (p.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(p.X / p.W, p.Y / p.W);
                    }
                }
            }
            else
            {
                if (useParallelFor)
                {
                    Parallel.For(0, points3DCount, i =>
                    {
                        var point4D = (Point4D)points3D[i] * worldToViewportMatrix;

                        if(point4D.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
                    });
                }
                else
                {
                    Point4D p;
                    for (var i = 0; i < points3DCount; i++)
                    {
                        p = (Point4D)points3D[i] * worldToViewportMatrix;

                        if (p.W == 0)
                            points2D[i] = new Point(double.NaN, double.NaN);
                        else
                            points2D[i] = new Point(p.X / p.W, p.Y / p.W);
                    }
                }
            }

            return true;
        }



            /// <summary>
            /// The Point3DTo2D method projects a 3D point onto its corresponding 2D screen coordinates based on the camera's parameters
            /// and the size of the TargetViewport3D.
            /// </summary>
            /// <param name="point3D">The 3D point to be projected onto 2D screen space.</param>
            /// <returns>2D point as the result.</returns>
        public Point Point3DTo2D(Point3D point3D)
        {
            UpdateWorldToViewportMatrix();
            if (!isworldToViewportMatrixValid)
            {
                Refresh();
                UpdateWorldToViewportMatrix();
            }

            if (isworldToViewportMatrixValid)
            {
                var point4D = (Point4D)point3D * worldToViewportMatrix;

                if(point4D.W == 0) // Point is directly in camera - this is not valid result
                    return new Point(double.NaN, double.NaN);

                return new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
            }

            return new Point(double.NaN, double.NaN);
        }




        /// <remarks>
        /// The Point3DTo2D method requires viewportSize to be provided. If you want to set the viewportSize automatically you can use the <see cref="Point3DTo2D(Point3D)"/> method.
        /// </remarks>
        public Point Point3DTo2D(Point3D point3D, Size viewportSize)
        {
            var cameraType = CameraType;

            // Always create a new camera if the current one has another type
            if (cameraToProjectPointWith == null || (cameraToProjectPointWith is OrthographicCamera && cameraType == CameraTypes.PerspectiveCamera) || (cameraToProjectPointWith is PerspectiveCamera && cameraType == CameraTypes.OrthographicCamera))
            {
                cameraToProjectPointWith = CreateNewCamera(cameraType);
            }
            else
            {
                if (cameraType == CameraTypes.PerspectiveCamera)
                {
                    ((PerspectiveCamera)cameraToProjectPointWith).FieldOfView = FieldOfView;
                }
                else
                {
                    ((OrthographicCamera)cameraToProjectPointWith).Width = CameraWidth;
                }
                cameraToProjectPointWith.FarPlaneDistance = FarPlaneDistance;
                cameraToProjectPointWith.NearPlaneDistance = NearPlaneDistance;
            }

            UpdateCamera(cameraToProjectPointWith);

            worldToViewportMatrix = CameraMatrices.GetWorldToScreenMatrix(cameraToProjectPointWith, viewportSize);

            if (worldToViewportMatrix != Constants.ZeroMatrix)
            {
                var point4D = (Point4D)point3D * worldToViewportMatrix;
                if (point4D.W != 0)
                    return new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
            }

            return new Point(double.NaN, double.NaN);
        }




        /// <summary>
        /// The Line3DTo2D method projects a 3D line defined by two 3D points (startPositionWorld and endPositionWorld)
        /// onto its corresponding 2D screen coordinates based on the camera's parameters and the size of the TargetViewport3D.
        /// The transformed 2D line is output through startPositionScreen and endPositionScreen out parameters.
        /// </summary>
        /// <param name="startPositionWorld">The start position of the 3D line in world space.</param>
        /// <param name="endPositionWorld">The end position of the 3D line in world space.</param>
        /// <param name="startPositionScreen">The start position of the 2D line in screen space. Output parameter.</param>
        /// <param name="endPositionScreen">The end position of the 2D line in screen space. Output parameter.</param>
        /// <returns>A boolean indicating whether the projection was successful. Returns false if worldToViewportMatrix is not valid.</returns>
        public bool Line3DTo2D(Point3D startPositionWorld, Point3D endPositionWorld, out Point startPositionScreen, out Point endPositionScreen)
        {
            UpdateWorldToViewportMatrix();

            if (!isworldToViewportMatrixValid)
            {
                Refresh();
                UpdateWorldToViewportMatrix();
            }


            if (!isworldToViewportMatrixValid)
            {
                startPositionScreen = new Point(double.NaN, double.NaN);
                endPositionScreen = new Point(double.NaN, double.NaN);

                return false;
            }


            Point4D projectedStartPosition = (Point4D)startPositionWorld * worldToViewportMatrix;
            Point4D projectedEndPosition = (Point4D)endPositionWorld * worldToViewportMatrix;

            // when projecting we can get a line that is behind the camera. We clip this line, so that it is only in front of the camera to prevent calculating wrong points
            if (projectedStartPosition.Z < 0)
            {
                double f = (-projectedStartPosition.Z / (projectedEndPosition.Z - projectedStartPosition.Z)) * 1.001; // the dot thickness takes care of the rest that is left to simulate standard WPF anti-aliasing method;
                startPositionWorld = new Point3D(startPositionWorld.X + (endPositionWorld.X - startPositionWorld.X) * f, startPositionWorld.Y + (endPositionWorld.Y - startPositionWorld.Y) * f, startPositionWorld.Z + (endPositionWorld.Z - startPositionWorld.Z) * f);
                projectedStartPosition = (Point4D)startPositionWorld * worldToViewportMatrix;
            }

            if (projectedEndPosition.Z < 0)
            {
                double f = (projectedStartPosition.Z / (projectedStartPosition.Z - projectedEndPosition.Z)) * 0.999;
                endPositionWorld = new Point3D(startPositionWorld.X + ((endPositionWorld.X - startPositionWorld.X) * f), startPositionWorld.Y + ((endPositionWorld.Y - startPositionWorld.Y) * f), startPositionWorld.Z + ((endPositionWorld.Z - startPositionWorld.Z) * f));
                projectedEndPosition = (Point4D)endPositionWorld * worldToViewportMatrix;
            }


            startPositionScreen = new Point(projectedStartPosition.X / projectedStartPosition.W, projectedStartPosition.Y / projectedStartPosition.W);
            endPositionScreen = new Point(projectedEndPosition.X / projectedEndPosition.W, projectedEndPosition.Y / projectedEndPosition.W);

            return true;
        }




        /// <remarks>
        /// The Line3DTo2D method requires viewportSize to be provided. If you want to set the viewportSize automatically you can use the <see cref="Line3DTo2D(Point3D,Point3D,out Point,out Point)"/> method.
        /// </remarks>
        public bool Line3DTo2D(Point3D startPositionWorld, Point3D endPositionWorld, Size viewportSize, out Point startPositionScreen, out Point endPositionScreen)
        {
            var cameraType = CameraType;

            // Always create a new camera if the current one has another type
            if (cameraToProjectPointWith == null || (cameraToProjectPointWith is OrthographicCamera && cameraType == CameraTypes.PerspectiveCamera) || (cameraToProjectPointWith is PerspectiveCamera && cameraType == CameraTypes.OrthographicCamera))
            {
                cameraToProjectPointWith = CreateNewCamera(cameraType);
            }
            else
            {
                if (cameraType == CameraTypes.PerspectiveCamera)
                {
                    ((PerspectiveCamera)cameraToProjectPointWith).FieldOfView = FieldOfView;
                }
                else
                {
                    ((OrthographicCamera)cameraToProjectPointWith).Width = CameraWidth;
                }
                cameraToProjectPointWith.FarPlaneDistance = FarPlaneDistance;
                cameraToProjectPointWith.NearPlaneDistance = NearPlaneDistance;
            }

            UpdateCamera(cameraToProjectPointWith);

            worldToViewportMatrix = CameraMatrices.GetWorldToScreenMatrix(cameraToProjectPointWith, viewportSize);

            if (worldToViewportMatrix == Constants.ZeroMatrix)
            {
                startPositionScreen = new Point(double.NaN, double.NaN);
                endPositionScreen = new Point(double.NaN, double.NaN);

                return false;
            }


            Point4D projectedStartPosition = (Point4D)startPositionWorld * worldToViewportMatrix;
            Point4D projectedEndPosition = (Point4D)endPositionWorld * worldToViewportMatrix;


            // when projecting we can get a line that is behind the camera. We clip this line, so that it is only in front of the camera to prevent calculating wrong points
            if (projectedStartPosition.Z < 0)
            {
                double f = (-projectedStartPosition.Z / (projectedEndPosition.Z - projectedStartPosition.Z)) * 1.001; // the dot thickness takes care of the rest that is left to simulate standard WPF anti-aliasing method;
                startPositionWorld = new Point3D(startPositionWorld.X + (endPositionWorld.X - startPositionWorld.X) * f, startPositionWorld.Y + (endPositionWorld.Y - startPositionWorld.Y) * f, startPositionWorld.Z + (endPositionWorld.Z - startPositionWorld.Z) * f);
                projectedStartPosition = (Point4D)startPositionWorld * worldToViewportMatrix;
            }

            if (projectedEndPosition.Z < 0)
            {
                double f = (projectedStartPosition.Z / (projectedStartPosition.Z - projectedEndPosition.Z)) * 0.999;
                endPositionWorld = new Point3D(startPositionWorld.X + ((endPositionWorld.X - startPositionWorld.X) * f), startPositionWorld.Y + ((endPositionWorld.Y - startPositionWorld.Y) * f), startPositionWorld.Z + ((endPositionWorld.Z - startPositionWorld.Z) * f));
                projectedEndPosition = (Point4D)endPositionWorld * worldToViewportMatrix;
            }


            startPositionScreen = new Point(projectedStartPosition.X / projectedStartPosition.W, projectedStartPosition.Y / projectedStartPosition.W);
            endPositionScreen = new Point(projectedEndPosition.X / projectedEndPosition.W, projectedEndPosition.Y / projectedEndPosition.W);


            return true;
        }



        /// <summary>
        /// The Rect3DTo2D method projects a 3D rectangle defined by a 3D rectangle in world space to its corresponding 
        /// 2D screen coordinates based on the camera's parameters.
        /// </summary>
        /// <param name="rect3D">The 3D rectangle to be projected onto 2D screen space.</param>
        /// <returns>The 2D screen representation of the input 3D rectangle. Returns an Empty rectangle if worldToViewportMatrix is not valid.</returns>
        public Rect Rect3DTo2D(Rect3D rect3D)
        {
            Rect rect2D;

            rect2D = new Rect();

            UpdateWorldToViewportMatrix();
            if (!isworldToViewportMatrixValid)
            {
                Refresh();
                UpdateWorldToViewportMatrix();
            }

            if (isworldToViewportMatrixValid)
            {
                rect2D = new Rect(Point3DTo2D(new Point3D(rect3D.X, rect3D.Y, rect3D.Z)), new Size(0, 0));
                rect2D.Union(Point3DTo2D(new Point3D((rect3D.X + rect3D.SizeX), rect3D.Y, rect3D.Z)));
                rect2D.Union(Point3DTo2D(new Point3D((rect3D.X + rect3D.SizeX), rect3D.Y, (rect3D.Z + rect3D.SizeZ))));
                rect2D.Union(Point3DTo2D(new Point3D(rect3D.X, rect3D.Y, (rect3D.Z + rect3D.SizeZ))));

                rect2D.Union(Point3DTo2D(new Point3D(rect3D.X, (rect3D.Y + rect3D.SizeY), rect3D.Z)));
                rect2D.Union(Point3DTo2D(new Point3D((rect3D.X + rect3D.SizeX), (rect3D.Y + rect3D.SizeY), rect3D.Z)));
                rect2D.Union(Point3DTo2D(new Point3D((rect3D.X + rect3D.SizeX), (rect3D.Y + rect3D.SizeY), (rect3D.Z + rect3D.SizeZ))));
                rect2D.Union(Point3DTo2D(new Point3D(rect3D.X, (rect3D.Y + rect3D.SizeY), (rect3D.Z + rect3D.SizeZ))));
            }
            else
            {
                rect2D =Rect.Empty;
            }

            return rect2D;
        }


        /// <summary>
        /// ConvertToWpfCamera method converts BaseCamera to a new WPF camera.
        /// WPF camera can be applied to Viewport3D.Camera.
        /// </summary>
        /// <returns></returns>
        public ProjectionCamera ConvertToWpfCamera()
        {
            var projectionCamera = CreateNewCamera(CameraType);

            ForceRefresh();

            UpdateCamera(projectionCamera);

            ForceRefresh();

            return projectionCamera;
        }


        /// <summary>
        /// UpdateWpfCamera method updates the specified WPF camera with the properties from this BaseCamera.
        /// </summary>
        /// <returns></returns>
        public void UpdateWpfCamera(ProjectionCamera wpfCamera)
        {
            ForceRefresh();

            UpdateCamera(wpfCamera);

            ForceRefresh();
        }



        public Rect3D GetTargetViewport3DSceneBounds()
        {
            var sourceViewport3D = TargetViewport3D;
            if (sourceViewport3D == null)
                return Rect3D.Empty;

            return SceneCamera.GetViewportBounds(sourceViewport3D);
        }



        /// <summary>
        /// Method returns the current worldToViewportMatrix that projects world space coordinates to 2D screen coordinates.
        /// The method calls <see cref="UpdateWorldToViewportMatrix"/> that uses cached matrix or recalculates the matrix when needed.
        /// </summary>
        /// <param name="worldToViewportMatrix">A Matrix3D parameter that will be set with the current world-to-viewport matrix.</param>
        /// <param name="forceMatrixRefresh">A boolean parameter that if true will force refresh matrix (call <see cref="UpdateWorldToViewportMatrix"/>)</param>
        /// <returns>A boolean indicating whether the world-to-viewport matrix was obtained successfully. Returns false if 'worldToViewportMatrix' is invalid.</returns>
        public bool GetWorldToViewportMatrix(ref Matrix3D worldToViewportMatrix, bool forceMatrixRefresh)
        {
            if (forceMatrixRefresh)
                isWorldToViewportMatrixDirty = true;

            UpdateWorldToViewportMatrix();

            if (!isworldToViewportMatrixValid)
            {
                Refresh();
                UpdateWorldToViewportMatrix();
            }

            if(isworldToViewportMatrixValid)
                worldToViewportMatrix = this.worldToViewportMatrix;

            return isworldToViewportMatrixValid;
        }
        
        
        

        /// <summary>
        /// Method copies the current TargetViewport3D.Camera world-to-view matrix (3d camera matrix) to the passed output variable.
        /// </summary>
        /// <param name="viewMatrix">Matrix3D that will be filed with the current Viewport3D.Camera matrix</param>
        /// <param name="projectionMatrix">Matrix3D that will be filed with the current Viewport3D.Camera projection matrix</param>
        public bool GetCameraMatrices(out Matrix3D viewMatrix, out Matrix3D projectionMatrix)
        {
            return GetCameraMatrices(TargetViewport3D, out viewMatrix, out projectionMatrix);
        }
        
        /// <summary>
        /// The static GetCameraMatrices method copies the specified TargetViewport3D.Camera world-to-view matrix (3d camera matrix) and projection matrix to the passed output variables.
        /// </summary>
        /// <param name="viewport3D">Viewport3D from which the view matrix and projection matrix are read</param>
        /// <param name="viewMatrix">out - view matrix - Matrix3D that will be filed with the current Viewport3D.Camera matrix</param>
        /// <param name="projectionMatrix">out - projection matrix - Matrix3D that will be filed with the current Viewport3D.Camera projection matrix</param>
        public static bool GetCameraMatrices(Viewport3D viewport3D, out Matrix3D viewMatrix, out Matrix3D projectionMatrix)
        {
            if (viewport3D != null && viewport3D.Camera != null)
            {
                var currentCamera = viewport3D.Camera;

                viewMatrix = CameraMatrices.GetViewMatrix(currentCamera);

                var viewportSize = ViewportMath.GetElementSize(viewport3D);
                if (!viewportSize.IsEmpty)
                {
                    var aspectRatio = viewportSize.Width / viewportSize.Height;
                    
                    projectionMatrix = CameraMatrices.GetProjectionMatrix(currentCamera, aspectRatio);
                    
                    return true;
                }
            }

            viewMatrix = Constants.ZeroMatrix;
            projectionMatrix = Constants.ZeroMatrix;

            return false;
        }



        /// <summary>
        /// The static GetCameraMatrices method copies the specified camera world-to-view matrix (3d camera matrix) and projection matrix to the passed output variables.
        /// </summary>
        /// <param name="camera">WPF Camera from which the view matrix and projection matrix are read</param>
        /// <param name="viewportAspectRatio">Aspect ratio of viewport that projection matrix will have.</param>
        /// <param name="viewMatrix">out - view matrix - Matrix3D that will be filed with the current Viewport3D.Camera matrix</param>
        /// <param name="projectionMatrix">out - projection matrix - Matrix3D that will be filed with the current Viewport3D.Camera projection matrix</param>
        public static bool GetCameraMatrices(Camera camera, double viewportAspectRatio, out Matrix3D viewMatrix, out Matrix3D projectionMatrix)
        {
            if (camera != null && viewportAspectRatio > 0)
            {
                viewMatrix = CameraMatrices.GetViewMatrix(camera);

                projectionMatrix = CameraMatrices.GetProjectionMatrix(camera, viewportAspectRatio);
                return true;
            }

            viewMatrix = Constants.ZeroMatrix;
            projectionMatrix = Constants.ZeroMatrix;

            return false;
        }




        /// <summary>
        /// The GetCameraMatrices method refreshes current camera and copies the current camera world-to-view matrix (3d camera matrix) and projection matrix to the passed output variables.
        /// </summary>
        /// <param name="camera">BaseCamera from which the view matrix and projection matrix are updated (refreshed) and read</param>
        /// <param name="viewportAspectRatio">Aspect ratio of viewport that projection matrix will have. Must be bigger than 0.</param>
        /// <param name="viewMatrix">out - view matrix - Matrix3D that will be filed with the current Viewport3D.Camera matrix</param>
        /// <param name="projectionMatrix">out - projection matrix - Matrix3D that will be filed with the current Viewport3D.Camera projection matrix</param>
        public static bool GetCameraMatrices(BaseCamera camera, double viewportAspectRatio, out Matrix3D viewMatrix, out Matrix3D projectionMatrix)
        {
            if (camera == null || viewportAspectRatio <= 0)
            {
                viewMatrix = Constants.ZeroMatrix;
                projectionMatrix = Constants.ZeroMatrix;
                return false;
            }


            // First call Refresh to make sure the camera is up to date
            camera.Refresh();

            var viewport3D = camera.TargetViewport3D;
            var currentCamera = viewport3D?.Camera as ProjectionCamera;

            if (currentCamera == null)
            {
                // There is no WPF camera so we need to create the default camera
                if (camera.CameraType == CameraTypes.PerspectiveCamera)
                    currentCamera = new PerspectiveCamera();
                else
                    currentCamera = new OrthographicCamera();

                camera.UpdateCamera(currentCamera);
            }

            viewMatrix = CameraMatrices.GetViewMatrix(currentCamera);
            projectionMatrix = CameraMatrices.GetProjectionMatrix(currentCamera, viewportAspectRatio);

            return true;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool GetCameraMatrixes(out Matrix3D viewMatrix, out Matrix3D projectionMatrix)
        {
            return GetCameraMatrixes(TargetViewport3D, out viewMatrix, out projectionMatrix);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool GetCameraMatrixes(Viewport3D viewport3D, out Matrix3D viewMatrix, out Matrix3D projectionMatrix)
        {
            return GetCameraMatrices(viewport3D, out viewMatrix, out projectionMatrix);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool GetCameraMatrixes(Camera camera, double viewportAspectRatio, out Matrix3D viewMatrix, out  Matrix3D projectionMatrix)
        {
            return GetCameraMatrices(camera, viewportAspectRatio, out viewMatrix, out projectionMatrix);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool GetCameraMatrixes(BaseCamera camera, double viewportAspectRatio, out Matrix3D viewMatrix,  out Matrix3D projectionMatrix)
        {
            return GetCameraMatrices(camera, viewportAspectRatio, out viewMatrix, out projectionMatrix);
        }


        /// <summary>
        /// UpdateWorldToViewportMatrix method updated worldToViewportMatrix.
        /// </summary>
        protected void UpdateWorldToViewportMatrix()
        {
            var viewport3D = TargetViewport3D;

            Size viewportSize;
            if (viewport3D != null)
            {
                viewportSize = ViewportMath.GetElementSize(viewport3D);
                if (viewportSize.IsEmpty)
                {
                    isworldToViewportMatrixValid = false;
                    return;
                }

                if (_lastViewportSize != viewportSize)
                    isWorldToViewportMatrixDirty = true; // ViewportSize has changed
            }
            else
                viewportSize = Size.Empty;


            if (_lastFieldOfView != FieldOfView)
                isWorldToViewportMatrixDirty = true; // FieldOfView has changed


            if (isWorldToViewportMatrixDirty)
            {
                if (TargetViewport3D != null)
                {
                    if (isDirty)
                        Refresh();

                    worldToViewportMatrix = CameraMatrices.GetWorldToScreenMatrix(viewport3D);

                    if (worldToViewportMatrix == Constants.ZeroMatrix)
                    {
                        isworldToViewportMatrixValid = false;
                    }
                    else
                    {
                        isworldToViewportMatrixValid = true;
                        _lastViewportSize = viewportSize;
                        _lastFieldOfView = FieldOfView;
                    }
                }
                else
                {
                    isworldToViewportMatrixValid = false;
                }

                isWorldToViewportMatrixDirty = false;
            }
        }


        internal double CalculateDistanceToFitBounds(IList<Point3D> point3DList, IList<Visual3D> visual3DList, FitIntoViewType fitIntoViewType, CameraTypes cameraType, bool preservePosition, Point3D originalTargetPosition, double originalCameraWidth, out Point3D newTargetPosition)
        {

            Matrix3D viewMatrix, cameraMatrix;
            GetCameraMatrices(out viewMatrix, out cameraMatrix);


            if (viewMatrix == Constants.ZeroMatrix)
            {
                newTargetPosition = originalTargetPosition;

                if (cameraType == CameraTypes.OrthographicCamera)
                    return CameraWidth;
                else
                    return originalCameraWidth;
            }


            viewMatrix.OffsetX = 0;
            viewMatrix.OffsetY = 0;
            viewMatrix.OffsetZ = 0;

            Rect3D bounds;
            if (point3DList != null)
            {
                bounds = Rect3D.Empty;
                for (int i = 0; i < point3DList.Count; i++)
                    bounds.Union(point3DList[i]);
            }
            else if (visual3DList != null)
            {
                bounds = ModelUtils.GetBounds(visual3DList, null, fitIntoViewType == FitIntoViewType.CheckBounds);
            }
            else
                bounds = Rect3D.Empty;


            if (bounds.IsEmpty)
            {
                newTargetPosition = new Point3D(0, 0, 0);
                return 0;
            }


            var transformedBounds = ((GeneralTransform3D)new MatrixTransform3D(viewMatrix)).TransformBounds(bounds);


            Point3D xyPoint;
            if (preservePosition)
                xyPoint = new Point3D(transformedBounds.X + transformedBounds.SizeX / 2, transformedBounds.Y + transformedBounds.SizeY / 2, transformedBounds.Z + transformedBounds.SizeZ / 2);
            else
                xyPoint = originalTargetPosition;



            var viewportSize = ViewportMath.GetElementSize(TargetViewport3D);

            var viewportAspectRatio = viewportSize.Width / viewportSize.Height;

            double lookDistance;
            if (cameraType == CameraTypes.OrthographicCamera)
            {
                var newWidth = transformedBounds.SizeX;
                if (!MathUtils.IsZero(transformedBounds.SizeY) && transformedBounds.SizeX / transformedBounds.SizeY < viewportAspectRatio)
                    newWidth = transformedBounds.SizeY * viewportAspectRatio;


                lookDistance = newWidth;
            }
            else
            {
                var invTanFOV = 1 / Math.Tan((FieldOfView / 360.0) * Math.PI);

                var matrixTransform = new MatrixTransform3D(viewMatrix);
                if (fitIntoViewType == FitIntoViewType.CheckAllPositions)
                {
                    if (point3DList != null)
                        lookDistance = CalculateMaxDepth(point3DList, xyPoint, viewportAspectRatio, invTanFOV, matrixTransform);
                    else
                        lookDistance = CalculateMaxDepthForVisuals(visual3DList, xyPoint, viewportAspectRatio, invTanFOV, matrixTransform);
                }
                else
                    lookDistance = double.MinValue;

                if (lookDistance == double.MinValue)
                {
                    lookDistance = CalculateMaxDepth(new Point3DCollection(Extensions.GetCorners(bounds)), xyPoint, viewportAspectRatio, invTanFOV, matrixTransform);

                    if (lookDistance == double.MinValue)
                        lookDistance = 0;
                }
            }


            if (preservePosition && viewMatrix.HasInverse)
            {
                var matrix3D = viewMatrix;
                matrix3D.Invert();
                var transformed = matrix3D.Transform(xyPoint);

                newTargetPosition = transformed;
            }
            else
                newTargetPosition = originalTargetPosition;


            return lookDistance;
        }


        internal static double CalculateMaxDepth(IList<Visual3D> visuals3D, Point3D xyPoint, double viewportAspectRatio, double fieldOfView, ref Matrix3D viewMatrix)
        {
            var invTanFOV = 1 / Math.Tan((fieldOfView / 360.0) * Math.PI);
            var matrixTransform = new MatrixTransform3D(viewMatrix);

            return CalculateMaxDepthForVisuals(visuals3D, xyPoint, viewportAspectRatio, invTanFOV, matrixTransform);            
        }

        internal static double CalculateMaxDepthForVisuals(IList<Visual3D> visuals3D, Point3D xyPoint, double viewportAspectRatio, double invTanFOV, Transform3D transform3D)
        {
            double result = double.MinValue;

            // Check position of all points and store the largest look distance
            ModelIterator.IterateGeometryModel3DObjects(visuals3D, transform3D,
                (model3D, transform) =>
                {
                    var meshGeometry = model3D.Geometry as MeshGeometry3D;
                    if (meshGeometry != null)
                    {
                        var combinedTransform = ModelUtils.CombineTransform(transform, model3D.Transform);
                        var currentDist = CalculateMaxDepth(meshGeometry.Positions, xyPoint, viewportAspectRatio, invTanFOV, combinedTransform);
                        if (currentDist > result)
                            result = currentDist;
                    }
                });

            return result;
        }


        internal static double CalculateMaxDepth(IList<Point3D> points, Point3D xyPoint, double viewportAspectRatio, double invTanFOV, Transform3D transform)
        {
            double result = double.MinValue;

            for (int i = 0; i < points.Count; i++)
            {
                Point3D transformedPoint;

                if (transform != null)
                    transformedPoint = transform.Transform(points[i]);
                else
                    transformedPoint = points[i];


                var xDist = Math.Abs(transformedPoint.X - xyPoint.X);
                var yDist = Math.Abs(transformedPoint.Y - xyPoint.Y);
                var zDist = transformedPoint.Z - xyPoint.Z;

                if (!MathUtils.IsZero(yDist) && xDist / yDist < viewportAspectRatio)
                    xDist = yDist * viewportAspectRatio;

                double dist = xDist * invTanFOV + zDist;
                if (dist > result)
                    result = dist;
            }

            return result;
        }



        /// <summary>
        /// CreateMouseRay method creates a 3D Ray that starts at the nearPlaneDistance and goes through the mousePosition 
        /// in the viewport to the farPlaneDistance.
        /// </summary>
        /// <param name="mousePosition">Position in Viewport2D (in screen pixels)</param>
        /// <param name="rayOrigin">Point3D that will be set to world coordinates of the start of the created ray.</param>
        /// <param name="rayDirection">Vector3D that will be set to a normalized direction of the created ray.</param>
        public bool CreateMouseRay3D(Point mousePosition, out Point3D rayOrigin, out Vector3D rayDirection)
        {
            Size viewportSize;
            if (TargetViewport3D != null)
                viewportSize = ViewportMath.GetElementSize(TargetViewport3D);
            else
                viewportSize = Size.Empty;

            if (viewportSize.IsEmpty)
            {
                rayOrigin = new Point3D();
                rayDirection = new Vector3D();
                return false;
            }


            bool rayWasCreated;
            if (CameraType == CameraTypes.PerspectiveCamera)
            {
                Matrix3D cameraViewToWorldMatrix, projectionMatrix;
                GetCameraMatrixes(out cameraViewToWorldMatrix, out projectionMatrix);

                rayWasCreated = CreatePerspectiveMouseRay3D(mousePosition, viewportSize, ref cameraViewToWorldMatrix, ref projectionMatrix, out rayOrigin, out rayDirection);
            }
            else
            {
                rayWasCreated = true;

                Point3D cameraPosition = GetCameraPosition();

                Vector3D lookDirection;
                var targetPositionCamera = this as BaseTargetPositionCamera;
                if (targetPositionCamera != null)
                {
                    // We can get targetPositionCamera.TargetPosition + this.Offset - cameraPosition
                    // But this would support only TargetPositionCamera and FreeCamera - this is why we have the below code.
                    lookDirection = (Point3D)targetPositionCamera.GetValue(BaseTargetPositionCamera.TargetPositionProperty) + Offset - cameraPosition;
                }
                else
                {
                    var freeCamera = this as FreeCamera;
                    if (freeCamera != null)
                        lookDirection = freeCamera.TargetPosition + Offset - cameraPosition;
                    else if (TargetViewport3D != null)
                    {
                        // Last chance - use TargetViewport3D.Camera's LookDirection
                        var projectionCamera = TargetViewport3D.Camera as ProjectionCamera;
                        if (projectionCamera != null)
                            lookDirection = projectionCamera.LookDirection;
                        else
                        {
                            lookDirection = new Vector3D(0, 0, -1);
                            rayWasCreated = false;
                        }
                    }
                    else
                    {
                        lookDirection = new Vector3D(0, 0, -1);
                        rayWasCreated = false;
                    }
                }

                if (rayWasCreated)
                {
                    CreateOrthographicMouseRay3D(mousePosition, viewportSize, cameraPosition, lookDirection, UpDirection, CameraWidth, NearPlaneDistance, out rayOrigin, out rayDirection);
                }
                else
                {
                    rayOrigin = new Point3D();
                    rayDirection = new Vector3D();
                }
            }
            
            return rayWasCreated;
        }


        /// <summary>
        /// CreateOrthographicMouseRay method creates a 3D Ray that starts at the nearPlaneDistance and goes through the mousePosition 
        /// in the viewport to the farPlaneDistance.
        /// </summary>
        /// <param name="mousePosition">Position in Viewport2D (in screen pixels)</param>
        /// <param name="viewportSize">Size of 2D viewport in screen pixels</param>
        /// <param name="cameraPosition">Position of the camera in 3D (world) space</param>
        /// <param name="lookDirection">LookDirection of the camera.</param>
        /// <param name="upDirection">UpDirection of the camera</param>
        /// <param name="cameraWidth">cameraWidth is used to calculate the width of the camera plane.</param>
        /// <param name="nearPlaneDistance">Distance to the near plane - the start of the ray is placed on this distance.</param>
        /// <param name="rayOrigin">Point3D that will be set to world coordinates of the start of the created ray.</param>
        /// <param name="rayDirection">Vector3D that will be set to a normalized direction of the created ray.</param>
        public static void CreateOrthographicMouseRay3D(Point mousePosition, Size viewportSize, Point3D cameraPosition, Vector3D lookDirection, Vector3D upDirection, double cameraWidth, double nearPlaneDistance, out Point3D rayOrigin, out Vector3D rayDirection)
        {
            rayDirection = lookDirection;
            rayDirection.Normalize();

            var xPosInPlaneRatio = (mousePosition.X - viewportSize.Width * 0.5) / viewportSize.Width;
            var yPosInPlaneRatio = (mousePosition.Y - viewportSize.Height * 0.5) / viewportSize.Height;

            var cameraHeight = cameraWidth * viewportSize.Height / viewportSize.Width;

            upDirection.Normalize();

            var sideVector = Vector3D.CrossProduct(rayDirection, upDirection);

            // Calculate the position that is offsetted from the camera position by the same amount as mousePosition
            rayOrigin = cameraPosition + (sideVector * cameraWidth * xPosInPlaneRatio) - (upDirection * cameraHeight * yPosInPlaneRatio);

            // Move the start of the ray by curent nearPlaneDistance
            rayOrigin = rayOrigin + (nearPlaneDistance * rayDirection);
        }


        /// <summary>
        /// The CreatePerspectiveMouseRay method tries to unproject the mousePosition (from screen points) to the 3D space 
        /// and calculate the position that is on a plane that goes through the 2D viewport.
        /// </summary>
        /// <param name="mousePosition">Position in Viewport2D (in screen pixels)</param>
        /// <param name="viewportSize">Size of 2D viewport in screen pixels</param>
        /// <param name="viewMatrix">Camera's view matrix</param>
        /// <param name="projectionMatrix">Camera's projection matrix</param>
        /// <param name="rayOrigin">Point3D that will be set to world coordinates of the start of the created ray.</param>
        /// <param name="rayDirection">Vector3D that will be set to a normalized direction of the created ray.</param>
        public static bool CreatePerspectiveMouseRay3D(Point mousePosition, Size viewportSize, 
                                                       ref Matrix3D viewMatrix, ref Matrix3D projectionMatrix,
                                                       out Point3D rayOrigin, out Vector3D rayDirection)
        {
            if (!NumberValidator.IsValid(viewportSize) ||
                MathUtils.IsZero(projectionMatrix.M11) ||
                MathUtils.IsZero(projectionMatrix.M22))
            {
                rayOrigin = new Point3D();
                rayDirection = new Vector3D();
                return false;
            }

            var mousePointInNearPlane = new Vector3D(
                                                 ((2.0 * mousePosition.X / viewportSize.Width) - 1) / projectionMatrix.M11,
                                                 (-((2.0 * mousePosition.Y / viewportSize.Height) - 1)) / projectionMatrix.M22,
                                                 -1);

            var m = viewMatrix;
               
            m.Invert();

            rayDirection = mousePointInNearPlane * m;
            rayDirection.Normalize();

            rayOrigin = new Point3D(m.OffsetX, m.OffsetY, m.OffsetZ);

            return true;
        }


        /// <summary>
        /// The CreateMouseRay method tries to unproject the mousePosition (from screen points) to the 3D space 
        /// and calculate the position that is on a plane that goes through the 2D viewport.
        /// </summary>
        /// <param name="mousePosition">Position in Viewport2D (in screen pixels)</param>
        /// <param name="viewportSize">Size of 2D viewport in screen pixels</param>
        /// <param name="viewMatrix">Camera's view matrix</param>
        /// <param name="projectionMatrix">Camera's projection matrix</param>
        /// <param name="rayOrigin">Point3D that will be set to world coordinates of the start of the created ray.</param>
        /// <param name="rayDirection">Vector3D that will be set to a normalized direction of the created ray.</param>
        [Obsolete("This method correctly calculates ray only for perspective camera (not for orthographic camera). Please use non-static CreateMouseRay3D or static CreatePerspectiveMouseRay3D or CreateOrthographicMouseRay3D.")]
        public static bool CreateMouseRay3D(Point mousePosition, Size viewportSize, 
                                             ref Matrix3D viewMatrix, ref Matrix3D projectionMatrix,
                                             out Point3D rayOrigin, out Vector3D rayDirection)
        {
            return CreatePerspectiveMouseRay3D(mousePosition, viewportSize, 
                                               ref viewMatrix, ref projectionMatrix, 
                                               out rayOrigin, out rayDirection);
        }



        /// <summary>
        /// GetMousePositionOnPlane method projects mousePosition onto a plane defined withe pointOnPlane a planeNormal
        /// </summary>
        /// <param name="mousePosition">Position in Viewport2D (in screen pixels)</param>
        /// <param name="pointOnPlane">point that is on a plane</param>
        /// <param name="planeNormal">normal Vector3D of a plane</param>
        /// <param name="intersectionPoint">found intersection point between mouse position and the plane</param>
        /// <returns>bool - true if found</returns>
        public bool GetMousePositionOnPlane(Point mousePosition, Point3D pointOnPlane, Vector3D planeNormal, out Point3D intersectionPoint)
        {
            Point3D rayOrigin;
            Vector3D rayDirection;
            bool isRayCreated = this.CreateMouseRay3D(mousePosition, out rayOrigin, out rayDirection);

            intersectionPoint = new Point3D();
            bool isIntersecting;

            if (isRayCreated)
                isIntersecting = MathUtils.RayPlaneIntersection(rayOrigin, rayDirection, pointOnPlane, planeNormal, out intersectionPoint);
            else
                isIntersecting = false;

            return isIntersecting;
        }


        /// <summary>
        /// IsValid method checks camera FieldOfView, position (Offset) and if TargetViewport3D has valid ViewportSize
        /// </summary>
        /// <param name="checkAllProperties">if false then only ViewportSize is tested, otherwise (true) all properties of base camera are tested.</param>
        /// <returns>True if the camera view propeties and the target Viewport3D are valid.</returns>
        public virtual bool IsValid(bool checkAllProperties = true)
        {
            var viewport3D = TargetViewport3D;
            bool isValid = false;
            if (viewport3D != null)
            {
                var viewportSize = ViewportMath.GetElementSize(viewport3D);

                isValid = (viewportSize.Width > 0 && viewportSize.Height > 0);

                if (isValid && checkAllProperties)
                {
                    var offset = Offset;
                    isValid = !double.IsNaN(FieldOfView) && !double.IsNaN(offset.X) && !double.IsNaN(offset.Y) && !double.IsNaN(offset.Z);
                }
            }

            return isValid;
        }


        public Size GetScreenSize(Size worldSize, Point3D targetPosition3D)
        {
            var viewport3D = TargetViewport3D;
            if (viewport3D == null)
            {
                RefreshCurrentCamera();

                viewport3D = TargetViewport3D;
                if (viewport3D == null)
                    return Size.Empty;
            }

            var viewportSize = ViewportMath.GetElementSize(viewport3D);

            Size resultSize;

            if (CameraType == CameraTypes.OrthographicCamera)
            {
                resultSize = CameraUtils.GetOrthographicScreenSize(worldSize, CameraWidth, viewportSize);
            }
            else
            {
                var originalSceneTransformPoint = GetCameraPosition();

                var vectorToTransformedPoint = targetPosition3D - originalSceneTransformPoint;

                var lookDirection = LookDirection;
                lookDirection.Normalize();

                var distance = Vector3D.DotProduct(vectorToTransformedPoint, lookDirection);

                resultSize = CameraUtils.GetPerspectiveScreenSize(worldSize, distance, FieldOfView, viewportSize);
            }

            return resultSize;
        }


        public Size GetWorldSize(Size desiredScreenSize, Point3D targetPosition3D)
        {
            var viewport3D = TargetViewport3D;
            if (viewport3D == null)
            {
                RefreshCurrentCamera();

                viewport3D = TargetViewport3D;
                if (viewport3D == null)
                    return Size.Empty;
            }

            var viewportSize = ViewportMath.GetElementSize(viewport3D);

            Size resultSize;

            if (CameraType == CameraTypes.OrthographicCamera)
            {
                resultSize = CameraUtils.GetOrthographicWorldSize(desiredScreenSize, CameraWidth, viewportSize);
            }
            else
            {
                var originalSceneTransformPoint = GetCameraPosition();

                var vectorToTransformedPoint = targetPosition3D - originalSceneTransformPoint;

                var lookDirection = LookDirection;
                lookDirection.Normalize();

                var distance = Vector3D.DotProduct(vectorToTransformedPoint, lookDirection);

                resultSize = CameraUtils.GetPerspectiveWorldSize(desiredScreenSize, distance, FieldOfView, viewportSize);
            }

            return resultSize;
        }


        public RenderTargetBitmap RenderToBitmap(Brush backgroundBrush = null, int dpi = 96)
        {
            if (TargetViewport3D == null)
                throw new InvalidOperationException("TargetViewport3D property is not set. A valid TargetViewport3D is required to be able to get its ActualWidth and ActualHeight for creating a bitmap image.");

            return BitmapRendering.RenderToBitmap(TargetViewport3D, backgroundBrush, dpi);
        }

        public BitmapSource RenderToBitmap(int customWidth, int customHeight, int antialiasingLevel = 0, Brush backgroundBrush = null, int dpi = 96)
        {
            if (TargetViewport3D == null)
                throw new InvalidOperationException("TargetViewport3D property is not set. A valid TargetViewport3D is required to be able to get its ActualWidth and ActualHeight for creating a bitmap image.");

            // First check if TargetViewport3D is inside OffscreenViewport3D - this is most effective way to create bitmaps
            var offscreenViewport3D = DxViewportHelper.GetDxViewport(this.TargetViewport3D);
            if (offscreenViewport3D != null)
            {
                var bitmapSource = DxViewportHelper.RenderToBitmap(offscreenViewport3D, customWidth, customHeight, antialiasingLevel, backgroundBrush, dpi);
                if (bitmapSource != null)
                    return bitmapSource;
            }


            // If no OffscreenViewport3D is found, use slower (but most reliable method) to render the image.
            return BitmapRendering.RenderToBitmap(TargetViewport3D, customWidth, customHeight, scaleToFill: true, antialiasingLevel, backgroundBrush, dpi);
        }


#region Watermark

        private static Viewport3D _lastViewportForDebugging;
        private WatermarkAdorner _debugArrowAdorner;
        private static Random s_random = new Random();

        [DebuggerNonUserCode]
        private void ProcessCameraForDebugging()
        {
            if (!Settings.UseDebugArrows)
                return;
            
            var viewport = TargetViewport3D;
            if (viewport != null && _lastViewportForDebugging != viewport)
            {
                var actualWidth = viewport.ActualWidth;
                if (!double.IsNaN(actualWidth) && actualWidth > 0 && actualWidth < 300)
                    return;

                if (s_random.Next(10) < 8)
                    return;

                var adornerLayer = AdornerLayer.GetAdornerLayer(viewport);
                if (adornerLayer != null)
                {
                    if (_lastViewportForDebugging != null)
                        RemoveDebugArrowAdorner(adornerLayer, _lastViewportForDebugging);


                    _debugArrowAdorner = new WatermarkAdorner(viewport);
                    adornerLayer.Add(_debugArrowAdorner);

                    _lastViewportForDebugging = viewport;
                }
            }
        }

        [DebuggerNonUserCode]
        private void RemoveDebugArrowAdorner(Viewport3D viewport)
        {
            RemoveDebugArrowAdorner(AdornerLayer.GetAdornerLayer(viewport), viewport);
        }

        [DebuggerNonUserCode]
        private void RemoveDebugArrowAdorner(AdornerLayer adornerLayer, Viewport3D viewport)
        {
            if (_debugArrowAdorner == null || viewport == null || adornerLayer == null)
                return;

            adornerLayer.Remove(_debugArrowAdorner);
            _lastViewportForDebugging = null;
        }


        private void OnIsEnabledChangedForDebuging(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsEnabled)
            {
                if (IsRotating)
                    StopRotation();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (IsRotating)
                StopRotation();
        }

#endregion


    }
}
