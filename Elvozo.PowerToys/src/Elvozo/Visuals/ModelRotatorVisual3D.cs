using System;
using Elvozo.Common;
using Elvozo.Utilities;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace Elvozo.Visuals
{
    /// <summary>
    /// ModelRotatorVisual3D enables rotation of any model by using 3 circles that represents rotations for x, y and z axis.
    /// </summary>
    /// <remarks>
    /// Usage:
    /// <list type="number">
    /// <item>
    /// Create an instance of ModelRotatorVisual3D.
    /// </item>
    /// <item>
    /// Subscribe ModelRotated event to receive notifications when model is rotated (RotationAngle and RotationAxis properties of the passed ModelRotatedEventArgs can be used to update rotation of the model).
    /// </item>
    /// <item>
    /// Extend the ModelRotatorVisual3D Visual3D object with all the circles used for rotations (call <b>modelRotatorVisual3D.Children.Add(childVisual3D);</b>) or
    /// create a ContainerUIElement3D and add all the visuals to the Children collection of that container
    /// (<b>ContainerUIElement3D uiElement3D = new ContainerUIElement3D(); uiElement3D.Children.Add(childVisual3D);</b>).
    /// The ContainerUIElement3D needs to be added to the viewport (<b>viewport3D.Children.Add(uiElement3D);</b>) and 
    /// the EventManager3D needs to be subscribed to the container:
    /// <b>eventManager3D.ManageUIElement3D(containerUIElement3D);</b>).
    /// </item>
    /// </list>
    /// The size of the circles is determined by the InnerRadius and OuterRadius.
    /// 
    /// Colors used for circle can be set with XAxisRotationCircleColor, YAxisRotationCircleColor and ZAxisRotationCircleColor properties.
    /// IsXAxisRotationCircleShown, IsYAxisRotationCircleShown and IsZAxisRotationCircleShown properties specify if the x, y and z axis circle is shown or not.
    /// 
    /// Several events are raised representing different states - see
    /// <see cref="ModelRotateStarted"/>,
    /// <see cref="ModelRotated"/> and
    /// <see cref="ModelRotateEnded"/>.
    /// </remarks>
    public class ModelRotatorVisual3D : ModelVisual3D
    {
        private RotatableCircle _xRotatableCircle;
        private RotatableCircle _yRotatableCircle;
        private RotatableCircle _zRotatableCircle;
        
        private TranslateTransform3D _positionTransform;
        private RotateTransform3D _currentRotateTransform;
        private Transform3DGroup _posAndRotateTransformGroup;

        private ModelRotatedEventArgs _modelRotatedEventArgs;
        
        #region Rotation axis common Vector3D objects

        /// <summary>
        /// XRotationAxis static value can be used as a common Vector3D that represents rotation axis for the X axis.
        /// </summary>
        public static Vector3D XRotationAxis = new Vector3D(1, 0, 0);

        /// <summary>
        /// YRotationAxis static value can be used as a common Vector3D that represents rotation axis for the Y axis.
        /// </summary>
        public static Vector3D YRotationAxis = new Vector3D(0, 1, 0);

        /// <summary>
        /// ZRotationAxis static value can be used as a common Vector3D that represents rotation axis for the Z axis.
        /// </summary>
        public static Vector3D ZRotationAxis = new Vector3D(0, 0, 1);
        #endregion


        #region Events
        /// <summary>
        /// Delegate that is used for ModelRotateStarted, ModelRotated and ModelRotateEnded events.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">ModelRotatedEventArgs</param>
        public delegate void ModelRotatedEventHandler(object sender, ModelRotatedEventArgs e);

        /// <summary>
        /// ModelRotateStarted event is raised when user used mouse down on one of rotatable circles and
        /// a model is about to start rotating.
        /// </summary>
        public event ModelRotatedEventHandler ModelRotateStarted;


        /// <summary>
        /// ModelRotated event is raised when user rotates a model by moving the mouse after "model move" operation was started.
        /// ModelRotatedEventArgs has two properties RotationAngle and RotationAxis that can be used to update position of the model.
        /// </summary>
        public event ModelRotatedEventHandler ModelRotated;

        /// <summary>
        /// ModelRotateEnded event is raised when user had released the mouse button (mouse up event).
        /// </summary>
        public event ModelRotatedEventHandler ModelRotateEnded;

        #endregion

        #region Dependency Properties

        #region Position

        /// <summary>
        /// Position dependency property defines the position of the model rotator visual in 3D space.
        /// <para>
        /// Default value is new Point3D(0, 0, 0).
        /// </para>
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(Point3D),
            typeof(ModelRotatorVisual3D), 
            new PropertyMetadata(new Point3D(0, 0, 0), OnPositionChanged));

        /// <summary>
        /// Gets/Sets the Position of the model rotator visual in 3D space.
        /// </summary>
        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        private static void OnPositionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var position3D = (Point3D)args.NewValue;

            modelRotatorVisual3D.ChangePosition(position3D);
        }

        #endregion

        #region XAxisRotationCircleColor

        /// <summary>
        /// XAxisRotationCircleColor dependency property defines the color of the rotation circle that represents rotation for the X axis.
        /// <para>
        /// Default value is Colors.Red.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty XAxisRotationCircleColorProperty = DependencyProperty.Register(nameof(XAxisRotationCircleColor), typeof(Color),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(Colors.Red, OnXAxisRotationCircleColorChanged));


        /// <summary>
        /// Gets/Sets the color of the rotation circle that represents rotation for the X axis.
        /// </summary>
        public Color XAxisRotationCircleColor
        {
            get { return (Color)GetValue(XAxisRotationCircleColorProperty); }
            set { SetValue(XAxisRotationCircleColorProperty, value); }
        }

        private static void OnXAxisRotationCircleColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var color = (Color)args.NewValue;

            if (modelRotatorVisual3D._xRotatableCircle != null)
                modelRotatorVisual3D._xRotatableCircle.CircleBrush = new SolidColorBrush(color);
        }

        #endregion

        #region YAxisRotationCircleColor

        /// <summary>
        /// YAxisRotationCircleColor dependency property defines the color of the rotation circle that represents rotation for the Y axis.
        /// <para>
        /// Default value is Colors.Green.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty YAxisRotationCircleColorProperty = DependencyProperty.Register(nameof(YAxisRotationCircleColor), typeof(Color),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(Colors.Green, OnYAxisRotationCircleColorChanged));


        /// <summary>
        /// Gets/Sets the color of the rotation circle that represents rotation for the Y axis.
        /// </summary>
        public Color YAxisRotationCircleColor
        {
            get { return (Color)GetValue(YAxisRotationCircleColorProperty); }
            set { SetValue(YAxisRotationCircleColorProperty, value); }
        }

        private static void OnYAxisRotationCircleColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var color = (Color)args.NewValue;

            if (modelRotatorVisual3D._yRotatableCircle != null)
                modelRotatorVisual3D._yRotatableCircle.CircleBrush = new SolidColorBrush(color);
        }

        #endregion

        #region ZAxisRotationCircleColor

        /// <summary>
        /// ZAxisRotationCircleColor dependency property defines the color of the rotation circle that represents rotation for the Z axis.
        /// <para>
        /// Default value is Colors.Blue.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty ZAxisRotationCircleColorProperty = DependencyProperty.Register(nameof(ZAxisRotationCircleColor), typeof(Color),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(Colors.Blue, OnZAxisRotationCircleColorChanged));


        /// <summary>
        /// Gets/Sets the color of the rotation circle that represents rotation for the Z axis.
        /// </summary>
        public Color ZAxisRotationCircleColor
        {
            get { return (Color)GetValue(ZAxisRotationCircleColorProperty); }
            set { SetValue(ZAxisRotationCircleColorProperty, value); }
        }

        private static void OnZAxisRotationCircleColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var color = (Color)args.NewValue;

            if (modelRotatorVisual3D._zRotatableCircle != null)
                modelRotatorVisual3D._zRotatableCircle.CircleBrush = new SolidColorBrush(color);
        }

        #endregion

        
        #region IsXAxisRotationCircleShown

        /// <summary>
        /// IsXAxisRotationCircleShown dependency property specify if the circle for the x axis rotation is shown or hidden.
        /// <para>
        /// Default value is true.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty IsXAxisRotationCircleShownProperty =
            DependencyProperty.Register(nameof(IsXAxisRotationCircleShown),
                typeof(bool), typeof(ModelRotatorVisual3D),
                new PropertyMetadata(true, OnIsXAxisRotationCircleShownChanged));


        /// <summary>
        /// Gets/Sets the value that specify if the circle for the x axis rotation is shown or hidden.
        /// </summary>
        public bool IsXAxisRotationCircleShown
        {
            get { return (bool)GetValue(IsXAxisRotationCircleShownProperty); }
            set { SetValue(IsXAxisRotationCircleShownProperty, value); }
        }

        private static void OnIsXAxisRotationCircleShownChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var show = (bool)args.NewValue;

            if (modelRotatorVisual3D._xRotatableCircle == null)
                return;

            // Make sure that element is contained in the Children collection
            MouseMovableUIElement3D circleElement3D = modelRotatorVisual3D._xRotatableCircle.CircleElement3D;

            if (show)
            {
                if (!modelRotatorVisual3D.Children.Contains(circleElement3D))
                {
                    modelRotatorVisual3D.Children.Add(circleElement3D);
                    circleElement3D.Visibility = Visibility.Collapsed;
                }


                circleElement3D.Visibility = Visibility.Visible;
                circleElement3D.IsEnabled = true;
            }
            else // hide
            {
                circleElement3D.Visibility = Visibility.Collapsed;
                circleElement3D.IsEnabled = false;
            }
        }
        #endregion

        #region IsYAxisRotationCircleShown

        /// <summary>
        /// IsYAxisRotationCircleShown dependency property specify if the circle for the y axis rotation is shown or hidden.
        /// <para>
        /// Default value is true.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty IsYAxisRotationCircleShownProperty =
            DependencyProperty.Register(nameof(IsYAxisRotationCircleShown),
                typeof(bool), typeof(ModelRotatorVisual3D),
                new PropertyMetadata(true, OnIsYAxisRotationCircleShownChanged));


        /// <summary>
        /// Gets/Sets the value that specify if the circle for the y axis rotation is shown or hidden.
        /// </summary>
        public bool IsYAxisRotationCircleShown
        {
            get { return (bool)GetValue(IsYAxisRotationCircleShownProperty); }
            set { SetValue(IsYAxisRotationCircleShownProperty, value); }
        }

        private static void OnIsYAxisRotationCircleShownChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var show = (bool)args.NewValue;

            if (modelRotatorVisual3D._yRotatableCircle == null)
                return;

            // Add or remove the visual from the Children collection
            MouseMovableUIElement3D circleElement3D = modelRotatorVisual3D._yRotatableCircle.CircleElement3D;

            if (show)
            {
                if (!modelRotatorVisual3D.Children.Contains(circleElement3D))
                {
                    modelRotatorVisual3D.Children.Add(circleElement3D);
                    circleElement3D.Visibility = Visibility.Collapsed;
                }


                circleElement3D.Visibility = Visibility.Visible;
                circleElement3D.IsEnabled = true;
            }
            else // hide
            {
                circleElement3D.Visibility = Visibility.Collapsed;
                circleElement3D.IsEnabled = false;
            }
        }
        #endregion

        #region IsZAxisRotationCircleShown

        /// <summary>
        /// IsZAxisRotationCircleShown dependency property specify if the circle for the z axis rotation is shown or hidden.
        /// <para>
        /// Default value is true.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty IsZAxisRotationCircleShownProperty =
            DependencyProperty.Register(nameof(IsZAxisRotationCircleShown),
                typeof(bool), typeof(ModelRotatorVisual3D),
                new PropertyMetadata(true, OnIsZAxisRotationCircleShownChanged));


        /// <summary>
        /// Gets/Sets the value that specify if the circle for the z axis rotation is shown or hidden.
        /// </summary>
        public bool IsZAxisRotationCircleShown
        {
            get { return (bool)GetValue(IsZAxisRotationCircleShownProperty); }
            set { SetValue(IsZAxisRotationCircleShownProperty, value); }
        }

        private static void OnIsZAxisRotationCircleShownChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var show = (bool)args.NewValue;

            if (modelRotatorVisual3D._zRotatableCircle == null)
                return;

            // Add or remove the visual from the Children collection
            MouseMovableUIElement3D circleElement3D = modelRotatorVisual3D._zRotatableCircle.CircleElement3D;

            if (show)
            {
                if (!modelRotatorVisual3D.Children.Contains(circleElement3D))
                {
                    modelRotatorVisual3D.Children.Add(circleElement3D);
                    circleElement3D.Visibility = Visibility.Collapsed;
                }


                circleElement3D.Visibility = Visibility.Visible;
                circleElement3D.IsEnabled = true;
            }
            else // hide
            {
                circleElement3D.Visibility = Visibility.Collapsed;
                circleElement3D.IsEnabled = false;
            }
        }
        #endregion

        #region InnerRadius

        /// <summary>
        /// InnerRadius dependency property defines the inner radius of the rotatable circles that are used to rotate the model.
        /// <para>
        /// The value is used when the rotation circles are created.
        /// </para>
        /// <para>
        /// Default value is 30.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty InnerRadiusProperty = DependencyProperty.Register(nameof(InnerRadius), typeof(double),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(30.0, OnInnerRadiusChanged));


        /// <summary>
        /// Gets/Sets the inner radius of the rotatable circles that are used to rotate the model.
        /// </summary>
        public double InnerRadius
        {
            get { return (double)GetValue(InnerRadiusProperty); }
            set { SetValue(InnerRadiusProperty, value); }
        }

        private static void OnInnerRadiusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var value = (double)args.NewValue;

            if (modelRotatorVisual3D._xRotatableCircle != null)
                modelRotatorVisual3D._xRotatableCircle.InnerRadius = value;
            
            if (modelRotatorVisual3D._yRotatableCircle != null)
                modelRotatorVisual3D._yRotatableCircle.InnerRadius = value;
            
            if (modelRotatorVisual3D._zRotatableCircle != null)
                modelRotatorVisual3D._zRotatableCircle.InnerRadius = value;
        }

        #endregion

        #region OuterRadius

        /// <summary>
        /// OuterRadius dependency property defines the outer radius of the rotatable circles that are used to rotate the model.
        /// <para>
        /// The value is used when the rotation circles are created.
        /// </para>
        /// <para>
        /// Default value is 50.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty OuterRadiusProperty = DependencyProperty.Register(nameof(OuterRadius), typeof(double),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(50.0, OnOuterRadiusChanged));


        /// <summary>
        /// Gets/Sets the outer radius of the rotatable circles that are used to rotate the model.
        /// </summary>
        public double OuterRadius
        {
            get { return (double)GetValue(OuterRadiusProperty); }
            set { SetValue(OuterRadiusProperty, value); }
        }

        private static void OnOuterRadiusChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var value = (double)args.NewValue;

            if (modelRotatorVisual3D._xRotatableCircle != null)
                modelRotatorVisual3D._xRotatableCircle.OuterRadius = value;
            
            if (modelRotatorVisual3D._yRotatableCircle != null)
                modelRotatorVisual3D._yRotatableCircle.OuterRadius = value;
            
            if (modelRotatorVisual3D._zRotatableCircle != null)
                modelRotatorVisual3D._zRotatableCircle.OuterRadius = value;
        }

        #endregion

        #region CircleWidth

        /// <summary>
        /// CircleWidth dependency property defines the width of the rotatable circles that are used to rotate the model.
        /// <para>
        /// The value is used when the rotation circles are created.
        /// </para>
        /// <para>
        /// Default value is Double.NaN.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty CircleWidthProperty = DependencyProperty.Register(nameof(CircleWidth), typeof(double),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(Double.NaN, OnCircleWidthChanged));


        /// <summary>
        /// Gets/Sets the width of the rotatable circles that are used to rotate the model.
        /// </summary>
        public double CircleWidth
        {
            get { return (double)GetValue(CircleWidthProperty); }
            set { SetValue(CircleWidthProperty, value); }
        }

        private static void OnCircleWidthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var value = (double)args.NewValue;

            if (modelRotatorVisual3D._xRotatableCircle != null)
                modelRotatorVisual3D._xRotatableCircle.CircleWidth = value;

            if (modelRotatorVisual3D._yRotatableCircle != null)
                modelRotatorVisual3D._yRotatableCircle.CircleWidth = value;

            if (modelRotatorVisual3D._zRotatableCircle != null)
                modelRotatorVisual3D._zRotatableCircle.CircleWidth = value;
        }

        #endregion

        #region CircleSegmentsCount

        /// <summary>
        /// CircleSegmentsCount dependency property defines the number of geometry segments used to create the rotatable circles.
        /// <para>
        /// The value is used when the rotation circles are created.
        /// </para>
        /// <para>
        /// Default value is 50.
        /// </para>
        /// </summary>
        public static readonly DependencyProperty CircleSegmentsCountProperty = DependencyProperty.Register(nameof(CircleSegmentsCount), typeof(int),
            typeof(ModelRotatorVisual3D),
            new PropertyMetadata(50, OnCircleSegmentsCountChanged));

        /// <summary>
        /// Gets/Sets the number of geometry segments used to create the rotatable circles.
        /// </summary>
        public int CircleSegmentsCount
        {
            get { return (int)GetValue(CircleSegmentsCountProperty); }
            set { SetValue(CircleSegmentsCountProperty, value); }
        }

        private static void OnCircleSegmentsCountChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var modelRotatorVisual3D = (ModelRotatorVisual3D)sender;
            var value = (int)args.NewValue;

            if (modelRotatorVisual3D._xRotatableCircle != null)
                modelRotatorVisual3D._xRotatableCircle.SegmentsCount = value;

            if (modelRotatorVisual3D._yRotatableCircle != null)
                modelRotatorVisual3D._yRotatableCircle.SegmentsCount = value;

            if (modelRotatorVisual3D._zRotatableCircle != null)
                modelRotatorVisual3D._zRotatableCircle.SegmentsCount = value;
        }

        #endregion

        #region SelectedMaterial

        /// <summary>
        /// Gets/Sets the material that is used for rotatable circles when mouse is over a circle.
        /// <para>
        /// Returns null if no material is set.
        /// </para>
        /// </summary>
        public Material SelectedMaterial
        {
            get { return _xRotatableCircle.SelectedMaterial; }
            set
            {
                _xRotatableCircle.SelectedMaterial = value;
                _yRotatableCircle.SelectedMaterial = value;
                _zRotatableCircle.SelectedMaterial = value;
            }
        }

        /// <summary>
        /// Gets/Sets the cursor that will be set when mouse is over a rotatable circle.
        /// </summary>
        public Cursor SelectedCursor
        {
            get { return _xRotatableCircle.SelectedCursor; }
            set
            {
                _xRotatableCircle.SelectedCursor = value;
                _yRotatableCircle.SelectedCursor = value;
                _zRotatableCircle.SelectedCursor = value;
            }
        }

        /// <summary>
        /// Gets/Sets a callback that will be called when a rotatable circle for want to create a custom model for circles.
        /// </summary>
        public CreateCustomCircleModel3DDelegate CreateCustomCircleModelCallback
        {
            get { return _createCustomCircleModelCallback; }
            set 
            {
                _createCustomCircleModelCallback = value;

                // Set new calback to any newly set RotatableCircle
                if (_xRotatableCircle != null)
                    _xRotatableCircle.CustomModelCreationCallback = value;
                
                if (_yRotatableCircle != null)
                    _yRotatableCircle.CustomModelCreationCallback = value;
                
                if (_zRotatableCircle != null)
                    _zRotatableCircle.CustomModelCreationCallback = value;
            }
        }

        private CreateCustomCircleModel3DDelegate _createCustomCircleModelCallback;

        /// <summary>
        /// Optional delegate function that can be used to cerate custom 3D model for rotatable circle.
        /// </summary>
        /// <param name="normalVector3D">normal vector of the plane - represents rotation axis</param>
        /// <param name="innerRadius">inner radius of the circle</param>
        /// <param name="outerRadius">outer radius of the circle</param>
        /// <param name="circleBrush">brush of the circle</param>
        /// <returns>GeometryModel3D that represents the circle</returns>
        public delegate GeometryModel3D CreateCustomCircleModel3DDelegate(Vector3D normalVector3D, double innerRadius, double outerRadius, Brush circleBrush);

        #endregion

        #endregion

        /// <summary>
        /// ModelRotatorVisual3D constructor.
        /// </summary>
        public ModelRotatorVisual3D() : this(XRotationAxis, YRotationAxis, ZRotationAxis)
        {
        }


        /// <summary>
        /// ModelRotatorVisual3D constructor.
        /// </summary>
        /// <param name="xAxisVector3D">Vector3D that represents rotation axis for the X axis</param>
        /// <param name="yAxisVector3D">Vector3D that represents rotation axis for the Y axis</param>
        /// <param name="zAxisVector3D">Vector3D that represents rotation axis for the Z axis</param>
        /// <param name="name">name that is set to this visual; when null no name is set</param>
        public ModelRotatorVisual3D(Vector3D xAxisVector3D, Vector3D yAxisVector3D, Vector3D zAxisVector3D, string name = "ModelRotatorVisual3D")
        {
            xAxisVector3D.Normalize();
            yAxisVector3D.Normalize();
            zAxisVector3D.Normalize();


            CreateModel(xAxisVector3D, yAxisVector3D, zAxisVector3D);

            if (name != null)
                this.SetName(name);
        }

        private void CreateModel(Vector3D xAxisVector3D, Vector3D yAxisVector3D, Vector3D zAxisVector3D)
        {
            // Create 3 circles
            double innerRadius = InnerRadius;
            double outerRadius = OuterRadius;

            _xRotatableCircle = new RotatableCircle(
                        normalVector3D: xAxisVector3D,
                        innerRadius: innerRadius,
                        outerRadius: outerRadius,
                        circleBrush: new SolidColorBrush(XAxisRotationCircleColor),
                        name: "Circle-X");

            _yRotatableCircle = new RotatableCircle(
                normalVector3D: yAxisVector3D,
                innerRadius: innerRadius,
                outerRadius: outerRadius,
                circleBrush: new SolidColorBrush(YAxisRotationCircleColor),
                name: "Circle-Y");

            _zRotatableCircle = new RotatableCircle(
                normalVector3D: zAxisVector3D,
                innerRadius: innerRadius,
                outerRadius: outerRadius,
                circleBrush: new SolidColorBrush(ZAxisRotationCircleColor),
                name: "Circle-Z");


            // Add callbacks to handle model rotate events
            SetRotatableCircleProperties(_xRotatableCircle);
            SetRotatableCircleProperties(_yRotatableCircle);
            SetRotatableCircleProperties(_zRotatableCircle);


            // Remove circles that are not shown
            if (!IsXAxisRotationCircleShown)
                Children.Remove(_xRotatableCircle.CircleElement3D);

            if (!IsYAxisRotationCircleShown)
                Children.Remove(_yRotatableCircle.CircleElement3D);

            if (!IsZAxisRotationCircleShown)
                Children.Remove(_zRotatableCircle.CircleElement3D);
        }

        /// <summary>
        /// Subscribes this object to rotate and move events provided by EventManager3D class.
        /// </summary>
        /// <param name="eventManager3D">EventManager3D object instance.</param>
        public void SubscribeWithEventManager3D(EventManager3D eventManager3D)
        {
            if (_xRotatableCircle != null)
            {
                _xRotatableCircle.CircleElement3D.SubscribeWithEventManager3D(eventManager3D);
                _yRotatableCircle.CircleElement3D.SubscribeWithEventManager3D(eventManager3D);
                _zRotatableCircle.CircleElement3D.SubscribeWithEventManager3D(eventManager3D);
            }
        }

        /// <summary>
        /// Changes the rotation of the whole model rotator visual.
        /// </summary>
        /// <param name="rotateTransform">new Rotate transform that is set to model.</param>
        public void SetRotation(RotateTransform3D rotateTransform)
        {
            if (!ReferenceEquals(_currentRotateTransform, rotateTransform))
                _posAndRotateTransformGroup = null; // recreate the group with the new rotate transform

            _currentRotateTransform = rotateTransform;

            if (_xRotatableCircle != null) _xRotatableCircle.SetRotation(rotateTransform);
            if (_yRotatableCircle != null) _yRotatableCircle.SetRotation(rotateTransform);
            if (_zRotatableCircle != null) _zRotatableCircle.SetRotation(rotateTransform);

            UpdateCircleModelTransform();
        }

        private void ChangePosition(Point3D position)
        {
            if (_positionTransform == null)
                _positionTransform = new TranslateTransform3D(position.X, position.Y, position.Z);
            else
            {
                _positionTransform.OffsetX = position.X;
                _positionTransform.OffsetY = position.Y;
                _positionTransform.OffsetZ = position.Z;
            }
            
            UpdateCircleModelTransform();
        }


        private void UpdateCircleModelTransform()
        {
            Transform3D circleModelTransform;

            if (_currentRotateTransform != null)
            {
                if (_positionTransform != null)
                {
                    if (_posAndRotateTransformGroup == null)
                    {
                        _posAndRotateTransformGroup = new Transform3DGroup();
                        _posAndRotateTransformGroup.Children.Add(_currentRotateTransform);
                        _posAndRotateTransformGroup.Children.Add(_positionTransform); // Note: position should be applied after rotation (->right to left)
                    }

                    circleModelTransform = _posAndRotateTransformGroup; // use rotate and position transforms
                }
                else
                    circleModelTransform = _currentRotateTransform; // use only rotation
            }
            else
                circleModelTransform = _positionTransform; // use only position transform (can be null which means that there will be no transform);


            if (_xRotatableCircle != null)
                _xRotatableCircle.CircleElement3D.Model.Transform = circleModelTransform;

            if (_yRotatableCircle != null)
                _yRotatableCircle.CircleElement3D.Model.Transform = circleModelTransform;

            if (_zRotatableCircle != null)
                _zRotatableCircle.CircleElement3D.Model.Transform = circleModelTransform;
        }


        private void SetRotatableCircleProperties(RotatableCircle rotatableCircle)
        {
            // Set event handlers
            rotatableCircle.OnRotatingStartedCallback = OnRotatingStartedCallback;
            rotatableCircle.OnRotatingCallback = OnRotatingCallback;
            rotatableCircle.OnRotatingEndedCallback = OnRotatingEndedCallback;


            // Set appearance properties
            rotatableCircle.SelectedMaterial = SelectedMaterial;
            rotatableCircle.SelectedCursor = SelectedCursor;

            // Update circle 3D model position
            var transform = new TranslateTransform3D(Position.X, Position.Y, Position.Z);
            rotatableCircle.CircleModel3D.Transform = transform;


            // Add circle 3D model
            Children.Add(rotatableCircle.CircleElement3D);
        }
        
        /// <summary>
        /// OnRotatingStartedCallback is called when a used started rotation by using mouse down on rotatable circle.
        /// </summary>
        /// <param name="rotationAxis">Vector3D that represents axis around the model was rotated</param>
        protected void OnRotatingStartedCallback(Vector3D rotationAxis)
        {
            // _modelRotatedEventArgs.RotationAngle is set in OnRotatingCallback
            _modelRotatedEventArgs = new ModelRotatedEventArgs(0, rotationAxis);


            if (ModelRotateStarted != null)
                ModelRotateStarted(this, _modelRotatedEventArgs);
        }

        /// <summary>
        /// OnRotatingCallback is called when the mouse moves over a rotatable circle and model can be rotated.
        /// </summary>
        /// <param name="rotationAngle">Rotation angle</param>
        /// <param name="rotationAxis">Roataion axis</param>
        protected void OnRotatingCallback(double rotationAngle, Vector3D rotationAxis)
        {
            _modelRotatedEventArgs.RotationAngle = rotationAngle;
                
            if (ModelRotated != null)
                ModelRotated(this, _modelRotatedEventArgs);
        }

        /// <summary>
        /// OnRotatingEndedCallback is called when the mouse up event is raised.
        /// That means that the user ended rotating the model.
        /// </summary>
        protected void OnRotatingEndedCallback()
        {
            if (ModelRotateEnded != null)
                ModelRotateEnded(this, _modelRotatedEventArgs);
        
            _modelRotatedEventArgs = null;
        }
    }
}
