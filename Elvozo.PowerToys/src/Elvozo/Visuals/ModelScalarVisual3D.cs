using System;
using Elvozo.Utilities;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;

namespace Elvozo.Visuals
{
    /// <summary>
    /// ModelScalarVisual3D contains three scalable axis objects.
    /// <para>
    /// It is subscribed with EventManager3D and shows color highlighting when mouse is over on any axis or the cetral box.
    /// </para>
    /// <para>
    /// ModelScalarVisual3D can be used as a standalone visual in a scene to allow scaling models in x, y, and z directions.
    /// </para>
    /// </summary>
    public class ModelScalarVisual3D : ModelVisual3D
    {
        // Delegate used to provide ModelScaled event with e parameter that provides the current scaleX, scaleY, scaleZ
        public delegate void ModelScaledEventHandler(object sender, ModelScaledEventArgs e);


        /// <summary>
        /// Event that is raised when the mouse starts the scale operation.
        /// </summary>
        public event EventHandler ModelScaleStarted;

        /// <summary>
        /// Event that is raised when the mouse/touch changes the scale.
        /// event provides e parameter of type ModelScaledEventArgs that contains the scaleX, scaleY, scaleZ values
        /// </summary>
        public event ModelScaledEventHandler ModelScaled;

        /// <summary>
        /// Event that is raised when the mouse/touch scale operation is ended.
        /// </summary>
        public event EventHandler ModelScaleEnded;

        /// <summary>
        /// Gets read-only actual X axis current scale value. This value is updated when the scale is changed.
        /// </summary>
        public double ScaleX { get; private set; }
        
        /// <summary>
        /// Gets read-only actual Y axis current scale value. This value is updated when the scale is changed.
        /// </summary>
        public double ScaleY { get; private set; }

        /// <summary>
        /// Gets read-only actual Z axis current scale value. This value is updated when the scale is changed.
        /// </summary>
        public double ScaleZ { get; private set; }


        // Dependency Property
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(Point3D), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(new Point3D(0, 0, 0), PositionChangedCallback));

        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        private static void PositionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newPositionValue = (Point3D)e.NewValue;

            modelScalarVisual3D.UpdatePosition(newPositionValue);
        }


        // Dependency Property
        public static readonly DependencyProperty XAxisColorProperty =
            DependencyProperty.Register("XAxisColor", typeof(Color), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(Colors.Red, XAxisColorChangedCallback));

        public Color XAxisColor
        {
            get { return (Color)GetValue(XAxisColorProperty); }
            set { SetValue(XAxisColorProperty, value); }
        }

        private static void XAxisColorChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newColor     = (Color)e.NewValue;

            if (modelScalarVisual3D._xScalableAxis != null)
                modelScalarVisual3D._xScalableAxis.Color = newColor;
        }

        // Dependency Property
        public static readonly DependencyProperty YAxisColorProperty =
            DependencyProperty.Register("YAxisColor", typeof(Color), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(Colors.Green, YAxisColorChangedCallback));

        public Color YAxisColor
        {
            get { return (Color)GetValue(YAxisColorProperty); }
            set { SetValue(YAxisColorProperty, value); }
        }

        private static void YAxisColorChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newColor     = (Color)e.NewValue;

            if (modelScalarVisual3D._yScalableAxis != null)
                modelScalarVisual3D._yScalableAxis.Color = newColor;
        }

        // Dependency Property
        public static readonly DependencyProperty ZAxisColorProperty =
            DependencyProperty.Register("ZAxisColor", typeof(Color), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(Colors.Blue, ZAxisColorChangedCallback));

        public Color ZAxisColor
        {
            get { return (Color)GetValue(ZAxisColorProperty); }
            set { SetValue(ZAxisColorProperty, value); }
        }

        private static void ZAxisColorChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newColor     = (Color)e.NewValue;

            if (modelScalarVisual3D._zScalableAxis != null)
                modelScalarVisual3D._zScalableAxis.Color = newColor;
        }

        // Dependency Property
        public static readonly DependencyProperty CenterBoxColorProperty =
            DependencyProperty.Register("CenterBoxColor", typeof(Color), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(Colors.LightGray, CenterBoxColorChangedCallback));

        public Color CenterBoxColor
        {
            get { return (Color)GetValue(CenterBoxColorProperty); }
            set { SetValue(CenterBoxColorProperty, value); }
        }

        private static void CenterBoxColorChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newColor     = (Color)e.NewValue;

            if (modelScalarVisual3D._centerBoxScalableAxis != null)
                modelScalarVisual3D._centerBoxScalableAxis.Color = newColor;
        }

        // Dependency Property
        public static readonly DependencyProperty IsCenterBoxShownProperty =
            DependencyProperty.Register("IsCenterBoxShown", typeof(bool), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(true, IsCenterBoxShownChangedCallback));

        public bool IsCenterBoxShown
        {
            get { return (bool)GetValue(IsCenterBoxShownProperty); }
            set { SetValue(IsCenterBoxShownProperty, value); }
        }

        private static void IsCenterBoxShownChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newBoxCenterVisibility = (bool)e.NewValue;

            var centerBoxScalableAxis = modelScalarVisual3D._centerBoxScalableAxis;
            if (centerBoxScalableAxis == null)
                return;

            var centerBoxAxisElement = centerBoxScalableAxis.AxisElement3D;

            if (newBoxCenterVisibility)
            {
                // Show box center
                if (!modelScalarVisual3D.Children.Contains(centerBoxAxisElement))
                {
                    modelScalarVisual3D.Children.Insert(0, centerBoxAxisElement);

                    // on first call the GeometryModel3D has no MaterialBrush set so we need to recalculate the Visual
                    centerBoxAxisElement.Visibility = Visibility.Hidden; // Set to Hidden to not be visible while MaterialBrush is still not defined
                    centerBoxAxisElement.Visibility = Visibility.Visible;
                }
                else if (centerBoxAxisElement.Visibility == Visibility.Hidden)
                {
                    centerBoxAxisElement.Visibility = Visibility.Visible;
                }

                centerBoxAxisElement.IsEnabled = true;
            }
            else
            {
                // Hide center box
                centerBoxAxisElement.Visibility = Visibility.Hidden;
                centerBoxAxisElement.IsEnabled = false;
            }
        }

        // Dependency Property
        public static readonly DependencyProperty IsXAxisShownProperty =
            DependencyProperty.Register("IsXAxisShown", typeof(bool), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(true, IsXAxisShownChangedCallback));

        public bool IsXAxisShown
        {
            get { return (bool)GetValue(IsXAxisShownProperty); }
            set { SetValue(IsXAxisShownProperty, value); }
        }

        private static void IsXAxisShownChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newAxisVisibility = (bool)e.NewValue;

            var xScalableAxis = modelScalarVisual3D._xScalableAxis;
            if (xScalableAxis == null)
                return;

            var xAxisAxisElement = xScalableAxis.AxisElement3D;

            if (newAxisVisibility)
            {
                // Show X Axis
                if (!modelScalarVisual3D.Children.Contains(xAxisAxisElement))
                {
                    modelScalarVisual3D.Children.Insert(0, xAxisAxisElement);

                    // on first call the GeometryModel3D has no MaterialBrush set so we need to recalculate the Visual
                    xAxisAxisElement.Visibility = Visibility.Hidden; // Set to Hidden to not be visible while MaterialBrush is still not defined
                    xAxisAxisElement.Visibility = Visibility.Visible;
                }
                else if (xAxisAxisElement.Visibility == Visibility.Hidden)
                {
                    xAxisAxisElement.Visibility = Visibility.Visible;
                }

                xAxisAxisElement.IsEnabled = true;
            }
            else
            {
                // Hide X axis
                xAxisAxisElement.Visibility = Visibility.Hidden;
                xAxisAxisElement.IsEnabled = false;
            }
        }

        // Dependency Property
        public static readonly DependencyProperty IsYAxisShownProperty =
            DependencyProperty.Register("IsYAxisShown", typeof(bool), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(true, IsYAxisShownChangedCallback));

        public bool IsYAxisShown
        {
            get { return (bool)GetValue(IsYAxisShownProperty); }
            set { SetValue(IsYAxisShownProperty, value); }
        }

        private static void IsYAxisShownChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newAxisVisibility = (bool)e.NewValue;

            var yScalableAxis = modelScalarVisual3D._yScalableAxis;
            if (yScalableAxis == null)
                return;

            var yAxisAxisElement = yScalableAxis.AxisElement3D;

            if (newAxisVisibility)
            {
                // Show Y Axis
                if (!modelScalarVisual3D.Children.Contains(yAxisAxisElement))
                {
                    modelScalarVisual3D.Children.Insert(0, yAxisAxisElement);

                    // on first call the GeometryModel3D has no MaterialBrush set so we need to recalculate the Visual
                    yAxisAxisElement.Visibility = Visibility.Hidden; // Set to Hidden to not be visible while MaterialBrush is still not defined
                    yAxisAxisElement.Visibility = Visibility.Visible;
                }
                else if (yAxisAxisElement.Visibility == Visibility.Hidden)
                {
                    yAxisAxisElement.Visibility = Visibility.Visible;
                }

                yAxisAxisElement.IsEnabled = true;
            }
            else
            {
                // Hide Y axis
                yAxisAxisElement.Visibility = Visibility.Hidden;
                yAxisAxisElement.IsEnabled = false;
            }
        }

        // Dependency Property
        public static readonly DependencyProperty IsZAxisShownProperty =
            DependencyProperty.Register("IsZAxisShown", typeof(bool), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(true, IsZAxisShownChangedCallback));

        public bool IsZAxisShown
        {
            get { return (bool)GetValue(IsZAxisShownProperty); }
            set { SetValue(IsZAxisShownProperty, value); }
        }

        private static void IsZAxisShownChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newAxisVisibility = (bool)e.NewValue;

            var zScalableAxis = modelScalarVisual3D._zScalableAxis;
            if (zScalableAxis == null)
                return;

            var zAxisAxisElement = zScalableAxis.AxisElement3D;

            if (newAxisVisibility)
            {
                // Show Z Axis
                if (!modelScalarVisual3D.Children.Contains(zAxisAxisElement))
                {
                    modelScalarVisual3D.Children.Insert(0, zAxisAxisElement);

                    // on first call the GeometryModel3D has no MaterialBrush set so we need to recalculate the Visual
                    zAxisAxisElement.Visibility = Visibility.Hidden; // Set to Hidden to not be visible while MaterialBrush is still not defined
                    zAxisAxisElement.Visibility = Visibility.Visible;
                }
                else if (zAxisAxisElement.Visibility == Visibility.Hidden)
                {
                    zAxisAxisElement.Visibility = Visibility.Visible;
                }

                zAxisAxisElement.IsEnabled = true;
            }
            else
            {
                // Hide Z axis
                zAxisAxisElement.Visibility = Visibility.Hidden;
                zAxisAxisElement.IsEnabled = false;
            }
        }


        // Dependency Property
        public static readonly DependencyProperty AxisLengthProperty =
            DependencyProperty.Register("AxisLength", typeof(double), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(100.0, AxisLengthChangedCallback));

        public double AxisLength
        {
            get { return (double)GetValue(AxisLengthProperty); }
            set { SetValue(AxisLengthProperty, value); }
        }

        private static void AxisLengthChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newAxisLength       = (double)e.NewValue;

            if (modelScalarVisual3D._xScalableAxis != null)
                modelScalarVisual3D._xScalableAxis.Length = newAxisLength;

            if (modelScalarVisual3D._yScalableAxis != null)
                modelScalarVisual3D._yScalableAxis.Length = newAxisLength;

            if (modelScalarVisual3D._zScalableAxis != null)
                modelScalarVisual3D._zScalableAxis.Length = newAxisLength;
        }

        // Dependency Property
        public static readonly DependencyProperty InnerBoxWidthProperty =
            DependencyProperty.Register("InnerBoxWidth", typeof(double), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(4.0, InnerBoxWidthChangedCallback));

        public double InnerBoxWidth
        {
            get { return (double)GetValue(InnerBoxWidthProperty); }
            set { SetValue(InnerBoxWidthProperty, value); }
        }

        private static void InnerBoxWidthChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newInnerBoxWidth       = (double)e.NewValue;

            if (modelScalarVisual3D._xScalableAxis != null)
                modelScalarVisual3D._xScalableAxis.StartBoxWidth = newInnerBoxWidth;

            if (modelScalarVisual3D._yScalableAxis != null)
                modelScalarVisual3D._yScalableAxis.StartBoxWidth = newInnerBoxWidth;

            if (modelScalarVisual3D._zScalableAxis != null)
                modelScalarVisual3D._zScalableAxis.StartBoxWidth = newInnerBoxWidth;
        }

        // Dependency Property
        public static readonly DependencyProperty OuterBoxWidthProperty =
            DependencyProperty.Register("OuterBoxWidth", typeof(double), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(12.0, OuterBoxWidthChangedCallback));

        public double OuterBoxWidth
        {
            get { return (double)GetValue(OuterBoxWidthProperty); }
            set { SetValue(OuterBoxWidthProperty, value); }
        }

        private static void OuterBoxWidthChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newOuterBoxWidth       = (double)e.NewValue;

            if (modelScalarVisual3D._xScalableAxis != null)
                modelScalarVisual3D._xScalableAxis.EndBoxWidth = newOuterBoxWidth;

            if (modelScalarVisual3D._yScalableAxis != null)
                modelScalarVisual3D._yScalableAxis.EndBoxWidth = newOuterBoxWidth;

            if (modelScalarVisual3D._zScalableAxis != null)
                modelScalarVisual3D._zScalableAxis.EndBoxWidth = newOuterBoxWidth;
        }

        // Dependency Property
        public static readonly DependencyProperty CenterBoxWidthProperty =
            DependencyProperty.Register("CenterBoxWidth", typeof(double), typeof(ModelScalarVisual3D),
                                        new PropertyMetadata(14.0, CenterBoxWidthChangedCallback));

        public double CenterBoxWidth
        {
            get { return (double)GetValue(CenterBoxWidthProperty); }
            set { SetValue(CenterBoxWidthProperty, value); }
        }

        private static void CenterBoxWidthChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newAxisEndBoxWidth       = (double)e.NewValue;

            if (modelScalarVisual3D._centerBoxScalableAxis != null)
                modelScalarVisual3D._centerBoxScalableAxis.EndBoxWidth = newAxisEndBoxWidth;
        }

        // Dependency Property
        public static readonly DependencyProperty CenterBoxScaleScreenDirectionProperty =
          DependencyProperty.Register("CenterBoxScaleScreenDirection", typeof(Vector), typeof(ModelScalarVisual3D),
                                      new PropertyMetadata(new Vector(0.0, -1.0), CenterBoxScaleScreenDirectionChangedCallback));

        public Vector CenterBoxScaleScreenDirection
        {
            get { return (Vector)GetValue(CenterBoxScaleScreenDirectionProperty); }
            set { SetValue(CenterBoxScaleScreenDirectionProperty, value); }
        }

        private static void CenterBoxScaleScreenDirectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelScalarVisual3D = (ModelScalarVisual3D)d;
            var newScreenDirection = (Vector)e.NewValue;

            if (modelScalarVisual3D._centerBoxScalableAxis != null)
                modelScalarVisual3D._centerBoxScalableAxis.CenterBoxScaleScreenDirection = newScreenDirection;
        }


        // Property forwarding other axis properties - it simplifies usage

        /// <summary>
        /// Gets or sets the common SelectedMaterial that applies to all three Axis.
        /// This material can also be set to xScaleAxis, yScaleAxis, and zScaleAxis separately.
        /// </summary>
        public Material SelectedMaterial
        {
            get { return _xScalableAxis.SelectedMaterial; }
            set
            {
                _xScalableAxis.SelectedMaterial = value;
                _yScalableAxis.SelectedMaterial = value;
                _zScalableAxis.SelectedMaterial = value;
            }
        }


        /// <summary>
        /// Gets or sets the common SelectedCursor that applies to all three Axis.
        /// This cursor can also be set to xScaleAxis and yScaleAxis, andd zScaleAxis separately.
        /// </summary>
        public Cursor SelectedCursor
        {
            get { return _xScalableAxis.SelectedCursor; }
            set
            {
                _xScalableAxis.SelectedCursor = value;
                _yScalableAxis.SelectedCursor = value;
                _zScalableAxis.SelectedCursor = value;
            }
        }


        private ScalableAxis _xScalableAxis;
        private ScalableAxis _yScalableAxis;
        private ScalableAxis _zScalableAxis;
        private ScalableAxis _centerBoxScalableAxis;

        public static Vector3D DefaultXAxis = new Vector3D(1.0, 0.0, 0.0);
        public static Vector3D DefaultYAxis = new Vector3D(0.0, 1.0, 0.0);
        public static Vector3D DefaultZAxis = new Vector3D(0.0, 0.0, 1.0);

        private TranslateTransform3D _transform;
        private RotateTransform3D _rotation;

        private Transform3DGroup _transformGroup;
        private ModelScaledEventArgs _modelScaledEventArgs;

        /// <summary>
        /// Creates ModelScalarVisual3D.
        /// </summary>
        public ModelScalarVisual3D()
            : this(DefaultXAxis, DefaultYAxis, DefaultZAxis, "ModelScalarVisual3D")
        {
        }

        /// <summary>
        /// Creates ModelScalarVisual3D with specified X, Y and Z scale axis vectors.
        /// </summary>
        /// <param name="xAxisVector3D">Vector that specifies the direction of X axis</param>
        /// <param name="yAxisVector3D">Vector that specifies the direction of Y axis</param>
        /// <param name="zAxisVector3D">Vector that specifies the direction of Z axis</param>
        public ModelScalarVisual3D(Vector3D xAxisVector3D, Vector3D yAxisVector3D, Vector3D zAxisVector3D, string name = "ModelScalarVisual3D")
        {
            xAxisVector3D.Normalize();
            yAxisVector3D.Normalize();
            zAxisVector3D.Normalize();

            InitAxisObjects(xAxisVector3D, yAxisVector3D, zAxisVector3D);

            if (name != null)
                this.SetName(name);
        }

        private void InitAxisObjects(Vector3D xAxisVector3D, Vector3D yAxisVector3D, Vector3D zAxisVector3D)
        {
            _xScalableAxis = new ScalableAxis(xAxisVector3D, AxisLength, InnerBoxWidth, OuterBoxWidth,
                                              XAxisColor, "XScaleAxis_");

            _yScalableAxis = new ScalableAxis(yAxisVector3D, AxisLength, InnerBoxWidth, OuterBoxWidth,
                                              YAxisColor, "YScaleAxis_");

            _zScalableAxis = new ScalableAxis(zAxisVector3D, AxisLength, InnerBoxWidth, OuterBoxWidth,
                                              ZAxisColor, "ZScaleAxis_");

            _centerBoxScalableAxis = new ScalableAxis(new Vector3D(0, 0, 0), OuterBoxWidth, 0, CenterBoxWidth,
                                                      CenterBoxColor, "CenterBoxScaleAxis_");
            _centerBoxScalableAxis.CenterBoxScaleScreenDirection = this.CenterBoxScaleScreenDirection;

            InitAxis(_xScalableAxis);
            InitAxis(_yScalableAxis);
            InitAxis(_zScalableAxis);
            InitAxis(_centerBoxScalableAxis);
        }

        private void UpdatePosition(Point3D newPositionValue)
        {
            UpdateTransform(newPositionValue);
        }

        /// <summary>
        /// Sets the rotation of the TranslateScale visual.
        /// Transformation is first applied to this RotateTransform3D and then to uiElement3D
        /// </summary>
        /// <param name="rotateTransform">RotateTransform3D</param>
        public void SetRotation(RotateTransform3D rotateTransform)
        {
            if (!ReferenceEquals(_rotation, rotateTransform))
                _transformGroup = null; // recreate the group with the new rotate transform

            _rotation = rotateTransform;

            if (_xScalableAxis != null)
                _xScalableAxis.SetRotation(rotateTransform);

            if (_yScalableAxis != null)
                _yScalableAxis.SetRotation(rotateTransform);

            if (_zScalableAxis != null)
                _zScalableAxis.SetRotation(rotateTransform);

            UpdateVisualTransform();
        }

        private void UpdateTransform(Point3D position)
        {
            if (_transform == null)
                _transform = new TranslateTransform3D(position.X, position.Y, position.Z);
            else
            {
                _transform.OffsetX = position.X;
                _transform.OffsetY = position.Y;
                _transform.OffsetZ = position.Z;
            }

            UpdateVisualTransform();
        }

        private void UpdateVisualTransform()
        {
            Transform3D newTransform;


            if (_rotation != null)
            {
                if (_transform != null)
                {
                    if (_transformGroup == null)
                    {
                        _transformGroup = new Transform3DGroup();

                        // First rotate
                        _transformGroup.Children.Add(_rotation);

                        // and only then translate
                        _transformGroup.Children.Add(_transform);
                    }

                    newTransform = _transformGroup;
                }
                else
                    newTransform = _rotation;
            }
            else
                newTransform = _transform;



            if (_xScalableAxis != null)
                _xScalableAxis.AxisElement3D.Model.Transform = newTransform;

            if (_yScalableAxis != null)
                _yScalableAxis.AxisElement3D.Model.Transform = newTransform;

            if (_zScalableAxis != null)
                _zScalableAxis.AxisElement3D.Model.Transform = newTransform;

            if (_centerBoxScalableAxis != null)
                _centerBoxScalableAxis.AxisElement3D.Model.Transform = newTransform;
        }


        /// <summary>
        /// SubscribeWithEventManager3D method subscribe the scaling axis objects to Elvozo.PowerToys EventManager3D that manages mouse interactions.
        /// </summary>
        /// <param name="eventManager3D">Event manager</param>
        public void SubscribeWithEventManager3D(EventManager3D eventManager3D)
        {
            if (_xScalableAxis != null)
            {
                _xScalableAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
                _yScalableAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
                _zScalableAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
            }

            if (_centerBoxScalableAxis != null)
                _centerBoxScalableAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
        }

        private void InitAxis(ScalableAxis scalableAxis)
        {
            scalableAxis.OnScaleStartedCallback = OnModelScaledStarted;
            scalableAxis.OnScalingCallback      = ScalableAxisOnScalingCallback;
            scalableAxis.OnScaleEndedCallback   = OnModelScaleEnded;

            if (scalableAxis.IsShowingOnlyBox)
                scalableAxis.OnScaleStartedCallback = OnModelScaledStartedForShowingOnlyBox;
            else
                scalableAxis.OnScaleStartedCallback = OnModelScaledStarted;

            scalableAxis.SelectedMaterial = this.SelectedMaterial;
            scalableAxis.SelectedCursor   = this.SelectedCursor;

            // Move scale handles to specified position
            var positionTransform = new TranslateTransform3D(Position.X, Position.Y, Position.Z);

            // Make sure the ScaleAxis uses the provided position
            scalableAxis.AxisElement3D.Model.Transform = positionTransform;

            base.Children.Add(scalableAxis.AxisElement3D);
        }

        private void ScalableAxisOnScalingCallback(double scaleX, double scaleY, double scaleZ)
        {
            // Store values so they can be get by using ScaleX, ScaleY, ScaleZ properties
            ScaleX = scaleX;
            ScaleY = scaleY;
            ScaleZ = scaleZ;

            OnModelScaled(scaleX, scaleY, scaleZ);
        }
        
        /// <summary>
        /// OnModelScaledStarted is called when scale operation is started.
        /// </summary>
        protected void OnModelScaledStarted()
        {
            if (ModelScaleStarted != null)
                ModelScaleStarted(this, null);
        }


        /// <summary>
        /// OnModelScaled raises the ModelScaled event with scaleX, scaleY, scaleZ parameters in ModelScaledEventArgs.
        /// This event is raised from the scaling callback that is tied to one of the ScaleAxes.
        /// </summary>
        /// <param name="scaleX">scaleX value</param>
        /// <param name="scaleY">scaleY value</param>
        /// <param name="scaleZ">scaleZ value</param>
        protected void OnModelScaled(double scaleX, double scaleY, double scaleZ)
        {
            if (_modelScaledEventArgs == null)
                _modelScaledEventArgs = new ModelScaledEventArgs(scaleX, scaleY, scaleZ);
            else
                _modelScaledEventArgs.SetScale(scaleX, scaleY, scaleZ);

            if (ModelScaled != null)
                ModelScaled(this, _modelScaledEventArgs);
        }


        /// <summary>
        /// OnModelScaleEnded raises the ModelScaleEnded event.
        /// </summary>
        protected void OnModelScaleEnded()
        {
            _modelScaledEventArgs = null;

            if (ModelScaleEnded != null)
                ModelScaleEnded(this, null);
        }

        private void OnModelScaledStartedForShowingOnlyBox()
        {
            var xScale = _xScalableAxis.GetScreenLength();
            var yScale = _yScalableAxis.GetScreenLength();
            var zScale = _zScalableAxis.GetScreenLength();

            var maxScale = Math.Max(xScale, Math.Max(yScale, zScale));

            _centerBoxScalableAxis.UsedScreenMouseDistance = maxScale;

            OnModelScaledStarted();
        }
    }
}
