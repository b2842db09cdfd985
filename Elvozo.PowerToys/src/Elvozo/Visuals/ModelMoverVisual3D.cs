/*
 * Builds an interactive 3D move gizmo as a ModelVisual3D. Its children are three draggable axis
 * elements and, optionally, three draggable plane elements, each spanning a pair of axes.
 * Dependency properties for colour, size, visibility and position push their values into the axis
 * and plane objects through change callbacks. A single transform, built from an optional rotation
 * and a translation to Position, is assigned to every child model. Drag callbacks from the axes
 * and planes are relayed as the ModelMoveStarted, ModelMoved and ModelMoveEnded events. The axes
 * live as long as the control, while the planes are created and removed together as
 * ShowMovablePlanes changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows;
using Elvozo.Utilities;
using Elvozo.Common;

namespace Elvozo.Visuals
{
    /// <summary>
    /// ModelMoverVisual3D adds three interactive axes in 3D space that can be used to move visual3D objects or lights.
    /// <para>
    /// Use Position property to set the starting position for this ModelMoverVisual3D.
    /// </para>
    /// <para>
    /// Axes and the optional movable planes can be dragged with the mouse. Subscribe to ModelMoveStarted, ModelMoved and ModelMoveEnded events to move your own objects.
    /// </para>
    /// </summary>
    public class ModelMoverVisual3D : ModelVisual3D
    {
        /// <summary>
        /// Handler type for ModelMoved. It receives the ModelMovedEventArgs instance that
        /// OnModelMoved keeps and reuses for the length of one drag.
        /// </summary>
        public delegate void ModelMovedEventHandler(object sender, ModelMovedEventArgs e);

        /// <summary>
        /// Raised by OnModelMoveStarted with null EventArgs when any axis or plane reports the
        /// start of a drag.
        /// </summary>
        public event EventHandler ModelMoveStarted;
        /// <summary>
        /// Raised for every move callback of an axis or plane. The args object is the same instance
        /// for the whole drag and its MoveVector3D is overwritten each time, so a handler that
        /// needs an earlier vector must copy it instead of keeping the args.
        /// </summary>
        public event ModelMovedEventHandler ModelMoved;
        /// <summary>
        /// Raised by OnModelMoveEnded with null EventArgs. The cached args are dropped first, so
        /// the next drag starts with a fresh instance.
        /// </summary>
        public event EventHandler ModelMoveEnded;

        // Axis vectors - given in constructor -usually (1,0,0), (0,1,0), (0,0,1) - can be used to add rotation
        private MovableAxis _xAxis;
        private MovableAxis _yAxis;
        private MovableAxis _zAxis;

        /// <summary>
        /// The three planes are created together in AddMovablePlanes and set to null together in
        /// RemoveMovablePlanes. Code elsewhere therefore often checks only _planeYZ before touching
        /// all three. Each plane is named after the two axes it spans and takes the colour of the
        /// third axis.
        /// </summary>
        private MovablePlane _planeYZ;
        private MovablePlane _planeXZ;
        private MovablePlane _planeXY;

        /// <summary>
        /// Translation to Position. Only the Position change callback creates it, so it stays null
        /// until Position is first set to a value different from its current one.
        /// </summary>
        private TranslateTransform3D _positionTransform3D;
        /// <summary>
        /// Rotation given to SetRotation. While it is null, the gizmo's axes follow its parent's
        /// coordinate space with no extra rotation.
        /// </summary>
        private RotateTransform3D _parentRotateTransform3D;
        /// <summary>
        /// Cached group of rotation followed by translation. UpdateTransform builds it lazily, and
        /// SetRotation discards it when a different rotation instance arrives.
        /// </summary>
        private Transform3DGroup _allTransforms3D;

        /// <summary>
        /// Reused across the OnModelMoved calls of one drag and reset to null by OnModelMoveEnded.
        /// </summary>
        private ModelMovedEventArgs _modelMovedEventArgs;

        /// <summary>
        /// Direction defaults used by the parameterless constructor. These are static fields
        /// without readonly, so assigning them changes the defaults for instances created
        /// afterwards.
        /// </summary>
        public static Vector3D DefaultXAxis = new Vector3D(1, 0, 0);
        public static Vector3D DefaultYAxis = new Vector3D(0, 1, 0);
        public static Vector3D DefaultZAxis = new Vector3D(0, 0, 1);
        
        /// <summary>
        /// Holds the last vector passed to OnMoving. Nothing in this class clears it when a drag
        /// ends.
        /// </summary>
        public Vector3D MoveVector3D { get; private set; }

        /// <summary>
        /// Gets or sets the location of the ModelMoverVisual3D
        /// </summary>
        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.Position dependency property.
        /// </summary>
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(Point3D), typeof(ModelMoverVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), PositionPropertyChangedCallback));

        /// <summary>
        /// Runs only when the stored value actually changes. It creates or updates the translation
        /// and then reapplies the combined transform to every axis and plane model.
        /// </summary>
        private static void PositionPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var newPoint3D = (Point3D)e.NewValue;

            modelMoverVisual3D.UpdatePositionTransform(newPoint3D);
        }

        /// <summary>
        /// Gets or sets the Color of the X axis
        /// </summary>
        public Color XAxisColor
        {
            get { return (Color)GetValue(XAxisColorProperty); }
            set { SetValue(XAxisColorProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.XAxisColor dependency property.
        /// </summary>
        public static readonly DependencyProperty XAxisColorProperty =
            DependencyProperty.Register("XAxisColor", typeof(Color), typeof(ModelMoverVisual3D), new PropertyMetadata(Colors.Red, XAxisColorPropertyChangedCallback));

        /// <summary>
        /// The X colour goes to the X axis and to plane YZ, the plane perpendicular to X. The null
        /// checks let the colour change safely while ShowMovablePlanes has removed the planes.
        /// </summary>
        private static void XAxisColorPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var color = (Color)e.NewValue;

            if (modelMoverVisual3D._xAxis != null)
                modelMoverVisual3D._xAxis.Color = color;

            if (modelMoverVisual3D._planeYZ != null)
                modelMoverVisual3D._planeYZ.Color = color;
        }

        /// <summary>
        /// Gets or sets the Color of the Y axis
        /// </summary>
        public Color YAxisColor
        {
            get { return (Color)GetValue(YAxisColorProperty); }
            set { SetValue(YAxisColorProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.YAxisColor dependency property.
        /// </summary>
        public static readonly DependencyProperty YAxisColorProperty =
            DependencyProperty.Register("YAxisColor", typeof(Color), typeof(ModelMoverVisual3D), new PropertyMetadata(Colors.Green, YAxisColorPropertyChangedCallback));

        /// <summary>
        /// The Y colour goes to the Y axis and to plane XZ, the plane perpendicular to Y.
        /// </summary>
        private static void YAxisColorPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var color = (Color)e.NewValue;

            if (modelMoverVisual3D._yAxis != null)
                modelMoverVisual3D._yAxis.Color = color;

            if (modelMoverVisual3D._planeXZ != null)
                modelMoverVisual3D._planeXZ.Color = color;
        }

        /// <summary>
        /// Gets or sets the Color of the z axis
        /// </summary>
        public Color ZAxisColor
        {
            get { return (Color)GetValue(ZAxisColorProperty); }
            set { SetValue(ZAxisColorProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.ZAxisColor dependency property.
        /// </summary>
        public static readonly DependencyProperty ZAxisColorProperty =
            DependencyProperty.Register("ZAxisColor", typeof(Color), typeof(ModelMoverVisual3D), new PropertyMetadata(Colors.Blue, ZAxisColorPropertyChangedCallback));


        /// <summary>
        /// The Z colour goes to the Z axis and to plane XY, the plane perpendicular to Z.
        /// </summary>
        private static void ZAxisColorPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var color = (Color)e.NewValue;

            if (modelMoverVisual3D._zAxis != null)
                modelMoverVisual3D._zAxis.Color = color;

            if (modelMoverVisual3D._planeXY != null)
                modelMoverVisual3D._planeXY.Color = color;
        }

        /// <summary>
        /// Determines if the X-Axis is visible
        /// </summary>
        public bool IsXAxisShown
        {
            get { return (bool)GetValue(IsXAxisShownProperty); }
            set { SetValue(IsXAxisShownProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.IsXAxisShown dependency property.
        /// </summary>
        public static readonly DependencyProperty IsXAxisShownProperty =
            DependencyProperty.Register("IsXAxisShown", typeof(bool), typeof(ModelMoverVisual3D), new PropertyMetadata(true, IsXAxisShownPropertyChangedCallback));


        /// <summary>
        /// Showing X re-enables the X axis, then re-enables each plane containing X (XY and XZ)
        /// only if that plane's other axis is also shown. Hiding collapses and disables the axis
        /// and both planes but leaves them in Children, so a later show only changes Visibility.
        /// Example: with Z hidden, showing X brings back XY while XZ stays collapsed.
        /// </summary>
        private static void IsXAxisShownPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            bool isVisible = (bool)e.NewValue;

            var xAxis = modelMoverVisual3D._xAxis;
            if (xAxis == null)
                return;

            var xAxisElement3D = xAxis.AxisElement3D;
            // A plane element reads as null when ShowMovablePlanes has removed the planes. Both
            // branches below then skip it.
            var planeXZElement3D = modelMoverVisual3D._planeXZ == null ? null : modelMoverVisual3D._planeXZ.PlaneElement3D;
            var planeXYElement3D = modelMoverVisual3D._planeXY == null ? null : modelMoverVisual3D._planeXY.PlaneElement3D;

            if (isVisible)
            {
                if (!modelMoverVisual3D.Children.Contains(xAxisElement3D))
                {
                    // Inserting at index 0 keeps the axes ahead of the plane elements, which are
                    // appended to the end of Children.
                    modelMoverVisual3D.Children.Insert(0, xAxisElement3D);

                    // Hack - this needs to be called to correctly set the lights ...
                    xAxisElement3D.Visibility = Visibility.Collapsed;
                    xAxisElement3D.Visibility = Visibility.Visible;
                }
                else
                {
                    if (xAxisElement3D.Visibility == Visibility.Collapsed)
                        xAxisElement3D.Visibility = Visibility.Visible;
                }
                // IsEnabled is switched together with Visibility in both branches, so a shown
                // element is also enabled.
                xAxisElement3D.IsEnabled = true;

                // The XY plane needs Y shown as well as X.
                if (modelMoverVisual3D.IsYAxisShown && planeXYElement3D != null)
                {
                    if (!modelMoverVisual3D.Children.Contains(planeXYElement3D))
                    {
                        modelMoverVisual3D.Children.Add(planeXYElement3D);

                        // Hack - this needs to be called to correctly set the lights ...
                        planeXYElement3D.Visibility = Visibility.Collapsed; 
                    }

                    // Set unconditionally so that a plane collapsed by an earlier hide of X or Y
                    // becomes visible again.
                    planeXYElement3D.Visibility = Visibility.Visible;
                    planeXYElement3D.IsEnabled = true;
                }

                // The XZ plane needs Z shown as well as X.
                if (modelMoverVisual3D.IsZAxisShown && planeXZElement3D != null)
                {
                    if (!modelMoverVisual3D.Children.Contains(planeXZElement3D))
                    {
                        modelMoverVisual3D.Children.Add(planeXZElement3D);

                        // Hack - this needs to be called to correctly set the lights ...
                        planeXZElement3D.Visibility = Visibility.Collapsed; 
                    }

                    planeXZElement3D.Visibility = Visibility.Visible;
                    planeXZElement3D.IsEnabled = true;
                }
            }
            else
            {
                // In this branch the elements are collapsed and disabled but not removed from
                // Children.
                xAxisElement3D.Visibility = Visibility.Collapsed;
                xAxisElement3D.IsEnabled = false;

                if (planeXZElement3D != null)
                {
                    planeXZElement3D.Visibility = Visibility.Collapsed;
                    planeXZElement3D.IsEnabled = false;
                }

                if (planeXYElement3D != null)
                {
                    planeXYElement3D.Visibility = Visibility.Collapsed;
                    planeXYElement3D.IsEnabled = false;
                }
            }
        }

        
        /// <summary>
        /// Determines if the Y-Axis is visible
        /// </summary>
        public bool IsYAxisShown
        {
            get { return (bool)GetValue(IsYAxisShownProperty); }
            set { SetValue(IsYAxisShownProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.IsYAxisShown dependency property.
        /// </summary>
        public static readonly DependencyProperty IsYAxisShownProperty =
            DependencyProperty.Register("IsYAxisShown", typeof(bool), typeof(ModelMoverVisual3D), new PropertyMetadata(true, IsYAxisShownPropertyChangedCallback));

        /// <summary>
        /// Mirrors the X callback for Y. Showing Y re-enables the Y axis, plus XY when X is shown
        /// and YZ when Z is shown. Hiding collapses and disables the axis and both of those planes.
        /// </summary>
        private static void IsYAxisShownPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            bool isVisible = (bool)e.NewValue;

            var yAxis = modelMoverVisual3D._yAxis;
            if (yAxis == null)
                return;

            var yAxisElement3D = yAxis.AxisElement3D;
            var planeYZElement3D = modelMoverVisual3D._planeYZ == null ? null : modelMoverVisual3D._planeYZ.PlaneElement3D;
            var planeXYElement3D = modelMoverVisual3D._planeXY == null ? null : modelMoverVisual3D._planeXY.PlaneElement3D;

            if (isVisible)
            {
                if (!modelMoverVisual3D.Children.Contains(yAxisElement3D))
                {
                    modelMoverVisual3D.Children.Insert(0, yAxisElement3D);

                    yAxisElement3D.RefreshVisibility(); // Hack - this needs to be called to correctly set the lights ...
                }
                else
                {
                    if (yAxisElement3D.Visibility == Visibility.Collapsed)
                        yAxisElement3D.Visibility = Visibility.Visible;
                }
                yAxisElement3D.IsEnabled = true;

                // The XY plane needs X shown as well as Y.
                if (modelMoverVisual3D.IsXAxisShown && planeXYElement3D != null)
                {
                    if (!modelMoverVisual3D.Children.Contains(planeXYElement3D))
                    {
                        modelMoverVisual3D.Children.Add(planeXYElement3D);

                        // Hack - this needs to be called to correctly set the lights ...
                        planeXYElement3D.Visibility = Visibility.Collapsed;
                    }

                    // Set unconditionally so that a plane collapsed by an earlier hide is shown
                    // again.
                    planeXYElement3D.Visibility = Visibility.Visible;
                    planeXYElement3D.IsEnabled = true;
                }

                // The YZ plane needs Z shown as well as Y.
                if (modelMoverVisual3D.IsZAxisShown && planeYZElement3D != null)
                {
                    if (!modelMoverVisual3D.Children.Contains(planeYZElement3D))
                    {
                        modelMoverVisual3D.Children.Add(planeYZElement3D);

                        // Hack - this needs to be called to correctly set the lights ...
                        planeYZElement3D.Visibility = Visibility.Collapsed;
                    }

                    planeYZElement3D.Visibility = Visibility.Visible;
                    planeYZElement3D.IsEnabled = true;
                }
            }
            else
            {
                // The elements stay in Children and are only collapsed and disabled.
                yAxisElement3D.Visibility = Visibility.Collapsed;
                yAxisElement3D.IsEnabled = false;

                if (planeXYElement3D != null)
                {
                    planeXYElement3D.Visibility = Visibility.Collapsed;
                    planeXYElement3D.IsEnabled = false;
                }


                if (planeYZElement3D != null)
                {
                    planeYZElement3D.Visibility = Visibility.Collapsed;
                    planeYZElement3D.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Determines if the Z-Axis is visible
        /// </summary>
        public bool IsZAxisShown
        {
            get { return (bool)GetValue(IsZAxisShownProperty); }
            set { SetValue(IsZAxisShownProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.IsZAxisShown dependency property.
        /// </summary>
        public static readonly DependencyProperty IsZAxisShownProperty =
            DependencyProperty.Register("IsZAxisShown", typeof(bool), typeof(ModelMoverVisual3D), new PropertyMetadata(true, IsZAxisShownPropertyChangedCallback));

        /// <summary>
        /// Mirrors the X callback for Z. Showing Z re-enables the Z axis, plus YZ when Y is shown
        /// and XZ when X is shown. Hiding collapses and disables the axis and both of those planes.
        /// </summary>
        private static void IsZAxisShownPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            bool isVisible = (bool)e.NewValue;

            var zAxis = modelMoverVisual3D._zAxis;
            if (zAxis == null)
                return;

            var zAxisElement3D = zAxis.AxisElement3D;
            var planeXZElement3D = modelMoverVisual3D._planeXZ == null ? null : modelMoverVisual3D._planeXZ.PlaneElement3D;
            var planeYZElement3D = modelMoverVisual3D._planeYZ == null ? null : modelMoverVisual3D._planeYZ.PlaneElement3D;

            if (isVisible)
            {
                if (!modelMoverVisual3D.Children.Contains(zAxisElement3D))
                {
                    modelMoverVisual3D.Children.Insert(0, zAxisElement3D);

                    // Hack - this needs to be called to correctly set the lights ...
                    zAxisElement3D.Visibility = Visibility.Collapsed;
                    zAxisElement3D.Visibility = Visibility.Visible;
                }
                else
                {
                    if (zAxisElement3D.Visibility == Visibility.Collapsed)
                        zAxisElement3D.Visibility = Visibility.Visible;
                }
                zAxisElement3D.IsEnabled = true;

                // The YZ plane needs Y shown as well as Z.
                if (modelMoverVisual3D.IsYAxisShown && planeYZElement3D != null)
                {
                    if (!modelMoverVisual3D.Children.Contains(planeYZElement3D))
                    {
                        modelMoverVisual3D.Children.Add(planeYZElement3D);

                        // Hack - this needs to be called to correctly set the lights ...
                        planeYZElement3D.Visibility = Visibility.Collapsed;
                    }

                    planeYZElement3D.Visibility = Visibility.Visible;
                    planeYZElement3D.IsEnabled = true;
                }

                // The XZ plane needs X shown as well as Z.
                if (modelMoverVisual3D.IsXAxisShown && planeXZElement3D != null)
                {
                    if (!modelMoverVisual3D.Children.Contains(planeXZElement3D))
                    {
                        modelMoverVisual3D.Children.Add(planeXZElement3D);

                        // Hack - this needs to be called to correctly set the lights ...
                        planeXZElement3D.Visibility = Visibility.Collapsed;
                    }

                    planeXZElement3D.Visibility = Visibility.Visible;
                    planeXZElement3D.IsEnabled = true;
                }
            }
            else
            {
                // The elements stay in Children and are only collapsed and disabled.
                zAxisElement3D.Visibility = Visibility.Collapsed;
                zAxisElement3D.IsEnabled = false;

                if (planeXZElement3D != null)
                {
                    planeXZElement3D.Visibility = Visibility.Collapsed;
                    planeXZElement3D.IsEnabled = false;
                }

                if (planeYZElement3D != null)
                {
                    planeYZElement3D.Visibility = Visibility.Collapsed;
                    planeYZElement3D.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the axis length
        /// </summary>
        public double AxisLength
        {
            get { return (double)GetValue(AxisLengthProperty); }
            set { SetValue(AxisLengthProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.AxisLength dependency property.
        /// </summary>
        public static readonly DependencyProperty AxisLengthProperty =
            DependencyProperty.Register("AxisLength", typeof(double), typeof(ModelMoverVisual3D), new PropertyMetadata(100.0, AxisLengthPropertyChangedCallback));

        /// <summary>
        /// Axes take the full length and planes a third of it. Example: 90 gives axes of 90 and
        /// planes of 30, while the default 100 gives planes of about 33.3.
        /// </summary>
        private static void AxisLengthPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var axisLength = (double)e.NewValue;

            if (modelMoverVisual3D._xAxis != null)
                modelMoverVisual3D._xAxis.Length = axisLength;

            if (modelMoverVisual3D._yAxis != null)
                modelMoverVisual3D._yAxis.Length = axisLength;

            if (modelMoverVisual3D._zAxis != null)
                modelMoverVisual3D._zAxis.Length = axisLength;


            // The local variable is reused, so from here on it holds the plane length rather than
            // the axis length.
            axisLength = modelMoverVisual3D.GetPlaneLength(axisLength);


            if (modelMoverVisual3D._planeYZ != null)
                modelMoverVisual3D._planeYZ.Length = axisLength;

            if (modelMoverVisual3D._planeXZ != null)
                modelMoverVisual3D._planeXZ.Length = axisLength;

            if (modelMoverVisual3D._planeXY != null)
                modelMoverVisual3D._planeXY.Length = axisLength;
        }

        /// <summary>
        /// Gets or sets the axis radius
        /// </summary>
        public double AxisRadius
        {
            get { return (double)GetValue(AxisRadiusProperty); }
            set { SetValue(AxisRadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.AxisRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty AxisRadiusProperty =
            DependencyProperty.Register("AxisRadius", typeof(double), typeof(ModelMoverVisual3D), new PropertyMetadata(2.0, AxisRadiusPropertyChangedCallback));

        /// <summary>
        /// Axes take the full radius and planes half of it. Example: the default 2 gives planes of
        /// 1, and 6 would give 3.
        /// </summary>
        private static void AxisRadiusPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var axisRadius = (double)e.NewValue;

            if (modelMoverVisual3D._xAxis != null)
                modelMoverVisual3D._xAxis.Radius = axisRadius;

            if (modelMoverVisual3D._yAxis != null)
                modelMoverVisual3D._yAxis.Radius = axisRadius;

            if (modelMoverVisual3D._zAxis != null)
                modelMoverVisual3D._zAxis.Radius = axisRadius;


            // From here on the local variable holds the plane radius.
            axisRadius = modelMoverVisual3D.GetPlaneRadius(axisRadius);

            if (modelMoverVisual3D._planeYZ != null)
                modelMoverVisual3D._planeYZ.Radius = axisRadius;

            if (modelMoverVisual3D._planeXZ != null)
                modelMoverVisual3D._planeXZ.Radius = axisRadius;

            if (modelMoverVisual3D._planeXY != null)
                modelMoverVisual3D._planeXY.Radius = axisRadius;
        }

        /// <summary>
        /// Gets or sets the axis arrow radius
        /// </summary>
        public double AxisArrowRadius
        {
            get { return (double)GetValue(AxisArrowRadiusProperty); }
            set { SetValue(AxisArrowRadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.AxisArrowRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty AxisArrowRadiusProperty =
            DependencyProperty.Register("AxisArrowRadius", typeof(double), typeof(ModelMoverVisual3D), new PropertyMetadata(6.0, AxisArrowRadiusPropertyChangedCallback));

        /// <summary>
        /// Only the axes receive the arrow radius. Nothing here passes it to the planes.
        /// </summary>
        private static void AxisArrowRadiusPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var modelMoverVisual3D = (ModelMoverVisual3D)d;
            var axisArrowRadius = (double)e.NewValue;

            if (modelMoverVisual3D._xAxis != null)
                modelMoverVisual3D._xAxis.ArrowRadius = axisArrowRadius;

            if (modelMoverVisual3D._yAxis != null)
                modelMoverVisual3D._yAxis.ArrowRadius = axisArrowRadius;

            if (modelMoverVisual3D._zAxis != null)
                modelMoverVisual3D._zAxis.ArrowRadius = axisArrowRadius;
        }

        /// <summary>
        /// Gets or sets the currently selected color
        /// </summary>
        public Material SelectedMaterial
        {
            // The X axis stands in for all six elements when reading. The setter writes the same
            // material to every axis and, when they exist, to all three planes.
            get { return _xAxis.SelectedMaterial; }
            set
            {
                _xAxis.SelectedMaterial = value;
                _yAxis.SelectedMaterial = value;
                _zAxis.SelectedMaterial = value;

                if (_planeYZ != null)
                {
                    _planeYZ.SelectedMaterial = value;
                    _planeXZ.SelectedMaterial = value;
                    _planeXY.SelectedMaterial = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the cursor to show when the mouse is over the movable XYZ axes group
        /// </summary>
        public Cursor SelectedCursor
        {
            // As with SelectedMaterial, the getter reads the X axis, and the setter writes to
            // every axis and to the planes when they exist.
            get { return _xAxis.SelectedCursor; }
            set
            {
                _xAxis.SelectedCursor = value;
                _yAxis.SelectedCursor = value;
                _zAxis.SelectedCursor = value;

                if (_planeYZ != null)
                {
                    _planeYZ.SelectedCursor = value;
                    _planeXZ.SelectedCursor = value;
                    _planeXY.SelectedCursor = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the flag that determines if will the additional movable planes be shown.
        /// These planes enable movement in two axes.
        /// </summary>
        public bool ShowMovablePlanes
        {
            get { return (bool)GetValue(ShowMovablePlanesProperty); }
            set { SetValue(ShowMovablePlanesProperty, value); }
        }

        /// <summary>
        /// Identifies the ModelMoverVisual3D.ShowMovablePlanes dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowMovablePlanesProperty =
            DependencyProperty.Register("ShowMovablePlanes", typeof(bool), typeof(ModelMoverVisual3D), new PropertyMetadata(true, ShowMovablePlanesChangedCallback));
        /// <summary>
        /// Turning the planes on calls AddMovablePlanes, which only builds planes whose field is
        /// null. Each plane is then collapsed and made visible again only when both axes it spans
        /// are shown. Example: with X and Z shown and Y hidden, only XZ ends up visible. Turning
        /// the planes off removes them from Children and drops the objects.
        /// </summary>
        private static void ShowMovablePlanesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newPlanesVisibility = (bool)e.NewValue;

            ModelMoverVisual3D modelMoverVisual3D = (ModelMoverVisual3D)d;
            if (newPlanesVisibility)
            {
                // The default is true and the constructor already adds the planes, so in practice
                // this builds new plane objects after an earlier false. The new planes pick up the
                // current colours, sizes, material, cursor and rotation, but they are not
                // subscribed to any EventManager3D until SubscribeWithEventManager3D is called
                // again.
                modelMoverVisual3D.AddMovablePlanes();
                
                if (modelMoverVisual3D._planeYZ != null && modelMoverVisual3D._planeYZ.PlaneElement3D != null)
                {
                    modelMoverVisual3D._planeYZ.PlaneElement3D.Visibility = Visibility.Collapsed;

                    if (modelMoverVisual3D.IsYAxisShown && modelMoverVisual3D.IsZAxisShown)
                        modelMoverVisual3D._planeYZ.PlaneElement3D.Visibility = Visibility.Visible;
                }

                if (modelMoverVisual3D._planeXZ != null && modelMoverVisual3D._planeXZ.PlaneElement3D != null)
                {
                    modelMoverVisual3D._planeXZ.PlaneElement3D.Visibility = Visibility.Collapsed;

                    if (modelMoverVisual3D.IsXAxisShown && modelMoverVisual3D.IsZAxisShown)
                        modelMoverVisual3D._planeXZ.PlaneElement3D.Visibility = Visibility.Visible;
                }

                if (modelMoverVisual3D._planeXY != null && modelMoverVisual3D._planeXY.PlaneElement3D != null)
                {
                    modelMoverVisual3D._planeXY.PlaneElement3D.Visibility = Visibility.Collapsed;

                    if (modelMoverVisual3D.IsXAxisShown && modelMoverVisual3D.IsYAxisShown)
                        modelMoverVisual3D._planeXY.PlaneElement3D.Visibility = Visibility.Visible;
                }
            }
            else
            {
                modelMoverVisual3D.RemoveMovablePlanes();
            }
        }

        #region Constructors
        /// <summary>
        /// Constructor for ModelMoverVisual3D.
        /// </summary>
        public ModelMoverVisual3D()
            : this(DefaultXAxis, DefaultYAxis, DefaultZAxis, "ModelMoverVisual3D")
        {
        }

        /// <summary>
        /// Constructor for ModelMoverVisual3D.
        /// </summary>
        /// <param name="xAxisVector3D">In
        /// Vector3D that represents the x-axis. This vector must be normalized. You can pass a the DefaultXAxis.
        /// </param>
        /// <param name="yAxisVector3D">In
        /// Vector3D that represents the y-axis. This vector must be normalized. You can pass a the DefaultYAxis.
        /// </param>
        /// <param name="zAxisVector3D">In
        /// Vector3D that represents the z-axis. This vector must be normalized. You can pass a the DefaultZAxis.
        /// </param>
        public ModelMoverVisual3D(Vector3D xAxisVector3D, Vector3D yAxisVector3D, Vector3D zAxisVector3D, string name = "ModelMoverVisual3D")
        {
            // Vector3D is a struct, so Normalize changes only these parameter copies and leaves
            // the caller's vectors as they were. Example: (0,0,5) becomes (0,0,1). Nothing checks
            // that the three vectors are perpendicular.
            xAxisVector3D.Normalize();
            yAxisVector3D.Normalize();
            zAxisVector3D.Normalize();

            // At this point the dependency properties still hold their defaults, so the axes start
            // with length 100, radius 2, arrow radius 6 and the colours red, green and blue. Later
            // property changes reach them through the change callbacks.
            CreateAxis(xAxisVector3D, yAxisVector3D, zAxisVector3D);

            // Passing null as the name skips the SetName call.
            if (name != null)
                this.SetName(name);
        }

        /// <summary>
        /// The axes must exist before AddMovablePlanes, because each plane takes its two directions
        /// from the AxisDirection of two axes.
        /// </summary>
        private void CreateAxis(Vector3D xAxisVector3D, Vector3D yAxisVector3D, Vector3D zAxisVector3D)
        {
            _xAxis = new MovableAxis(xAxisVector3D, AxisLength, AxisRadius, AxisArrowRadius, XAxisColor, "XAxis");
            _yAxis = new MovableAxis(yAxisVector3D, AxisLength, AxisRadius, AxisArrowRadius, YAxisColor, "YAxis");
            _zAxis = new MovableAxis(zAxisVector3D, AxisLength, AxisRadius, AxisArrowRadius, ZAxisColor, "ZAxis");

            // All three axes are constructed before any is initialized. InitializeMovableAxis
            // reads SelectedMaterial and SelectedCursor, whose getters go through _xAxis.
            InitializeMovableAxis(_xAxis);
            InitializeMovableAxis(_yAxis);
            InitializeMovableAxis(_zAxis);

            // AddMovablePlanes ends with UpdateTransform. That replaces the per-element
            // translations set by the Initialize methods with the shared transform.
            AddMovablePlanes();
        }

        #endregion

        /// <summary>
        /// Hands the rotation to every axis and to any existing planes, then reapplies the combined
        /// transform. Passing the same instance again keeps the cached group. A different instance,
        /// including null, forces UpdateTransform to rebuild it or to fall back to the translation
        /// alone.
        /// </summary>
        public void SetRotation(RotateTransform3D rotateTransform)
        {
            if (!ReferenceEquals(_parentRotateTransform3D, rotateTransform))
                _allTransforms3D = null; // recreate the group with the new rotate transform

            _parentRotateTransform3D = rotateTransform;

            if (_xAxis != null)
                _xAxis.SetRotation(rotateTransform);

            if (_yAxis != null)
                _yAxis.SetRotation(rotateTransform);

            if (_zAxis != null)
                _zAxis.SetRotation(rotateTransform);


            if (_planeYZ != null)
                _planeYZ.SetRotation(rotateTransform);

            if (_planeXZ != null)
                _planeXZ.SetRotation(rotateTransform);

            if (_planeXY != null)
                _planeXY.SetRotation(rotateTransform);


            UpdateTransform();
        }



        /// <summary>
        /// Changing the offsets in place keeps the same TranslateTransform3D instance. The cached
        /// group and every model already holding it therefore pick up the new position without
        /// being rebuilt.
        /// </summary>
        private void UpdatePositionTransform(Point3D newPoint3D)
        {
            if (_positionTransform3D == null)
                _positionTransform3D = new TranslateTransform3D(newPoint3D.X, newPoint3D.Y, newPoint3D.Z);
            else
            {
                _positionTransform3D.OffsetX = newPoint3D.X;
                _positionTransform3D.OffsetY = newPoint3D.Y;
                _positionTransform3D.OffsetZ = newPoint3D.Z;
            }

            UpdateTransform();
        }

        /// <summary>
        /// Picks one transform for all elements. With both a rotation and a translation, it uses
        /// the group, which rotates first and then translates, so the gizmo turns about its own
        /// origin before moving to Position. Example: with Position (10,0,0) and a 90° turn about
        /// Z, the local point (1,0,0) becomes (0,1,0) and then (10,1,0). With only a rotation it
        /// uses the rotation. Otherwise it uses the translation, which is null until Position has
        /// changed.
        /// </summary>
        private void UpdateTransform()
        {
            Transform3D newTransform3D;

            if (_parentRotateTransform3D != null)
            {
                if (_positionTransform3D != null)
                {
                    if (_allTransforms3D == null)
                    {
                        _allTransforms3D = new Transform3DGroup();
                        _allTransforms3D.Children.Add(_parentRotateTransform3D);
                        _allTransforms3D.Children.Add(_positionTransform3D);
                    }

                    newTransform3D = _allTransforms3D;
                }
                else
                {
                    newTransform3D = _parentRotateTransform3D;
                }
            }
            else
            {
                newTransform3D = _positionTransform3D;
            }

            // Every child model receives the same transform instance rather than a copy made here.
            if (_xAxis != null)
                _xAxis.AxisElement3D.Model.Transform = newTransform3D;

            if (_yAxis != null)
                _yAxis.AxisElement3D.Model.Transform = newTransform3D;

            if (_zAxis != null)
                _zAxis.AxisElement3D.Model.Transform = newTransform3D;

            if (_planeYZ != null)
                _planeYZ.PlaneElement3D.Model.Transform = newTransform3D;

            if (_planeXZ != null)
                _planeXZ.PlaneElement3D.Model.Transform = newTransform3D;

            if (_planeXY != null)
                _planeXY.PlaneElement3D.Model.Transform = newTransform3D;
        }

        
        /// <summary>
        /// SubscribeWithEventManager3D method subscribes underlying visuals' mouse events to the specified EventManager3D class.
        /// EventManager3D is responsible for raising mouse events on a 3D objects.
        /// </summary>
        /// <param name="eventManager3D">
        /// EventManager3D to subscribe to.
        /// </param>
        public void SubscribeWithEventManager3D(EventManager3D eventManager3D)
        {
            // The three axes share one null check, and so do the three planes, because each group
            // is created or dropped together. Planes rebuilt later by ShowMovablePlanes need
            // another call to receive mouse events.
            if (_xAxis != null)
            {
                _xAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
                _yAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
                _zAxis.AxisElement3D.SubscribeWithEventManager3D(eventManager3D);
            }

            if (_planeYZ != null)
            {
                _planeYZ.PlaneElement3D.SubscribeWithEventManager3D(eventManager3D);
                _planeXZ.PlaneElement3D.SubscribeWithEventManager3D(eventManager3D);
                _planeXY.PlaneElement3D.SubscribeWithEventManager3D(eventManager3D);
            }
        }


        /// <summary>
        /// Keeps any plane that already exists and builds only the missing ones. Each new plane is
        /// coloured by the axis perpendicular to it and sized at a third of the axis length and
        /// half the axis radius.
        /// </summary>
        private void AddMovablePlanes()
        {
            var length = GetPlaneLength(AxisLength);
            var radius = GetPlaneRadius(AxisRadius);

            if (_planeYZ == null)
            {
                _planeYZ = new MovablePlane(_yAxis.AxisDirection, _zAxis.AxisDirection, length, radius, XAxisColor, "PlaneYZ");
                InitializeMovablePlane(_planeYZ);
            }

            if (_planeXZ == null)
            {
                _planeXZ = new MovablePlane(_xAxis.AxisDirection, _zAxis.AxisDirection, length, radius, YAxisColor, "PlaneXZ");
                InitializeMovablePlane(_planeXZ);
            }

            if (_planeXY == null)
            {
                _planeXY = new MovablePlane(_xAxis.AxisDirection, _yAxis.AxisDirection, length, radius, ZAxisColor, "PlaneXY");
                InitializeMovablePlane(_planeXY);
            }

            UpdateTransform();
        }


        /// <summary>
        /// Unlike hiding an axis, this takes each plane out of Children and nulls its field. The
        /// property callbacks then see null and skip it.
        /// </summary>
        private void RemoveMovablePlanes()
        {
            if (_planeYZ != null)
            {
                RemoveMovablePlane(_planeYZ);
                _planeYZ = null;
            }

            if (_planeXZ != null)
            {
                RemoveMovablePlane(_planeXZ);
                _planeXZ = null;
            }

            if (_planeXY != null)
            {
                RemoveMovablePlane(_planeXY);
                _planeXY = null;
            }
        }


        /// <summary>
        /// Wires the axis callbacks to this class's move handlers, copies the current material and
        /// cursor, and adds the element as a child. The translation set here lasts only until the
        /// next UpdateTransform call.
        /// </summary>
        private void InitializeMovableAxis(MovableAxis axis)
        {
            axis.OnMoveStartedCallback = OnModelMoveStarted;
            axis.OnMovingCallback = OnMoving;
            axis.OnMoveEndedCallback = OnModelMoveEnded;

            axis.SelectedMaterial = SelectedMaterial;
            axis.SelectedCursor = SelectedCursor;

            var dataTransform = new TranslateTransform3D(Position.X, Position.Y, Position.Z);
            axis.AxisElement3D.Model.Transform = dataTransform;

            Children.Add(axis.AxisElement3D);
        }

        /// <summary>
        /// Unlike the axes, a plane also receives the current rotation, because planes can be
        /// rebuilt after SetRotation has already run.
        /// </summary>
        private void InitializeMovablePlane(MovablePlane movablePlane)
        {
            movablePlane.OnMoveStartedCallback = OnModelMoveStarted;
            movablePlane.OnMovingCallback = OnMoving;
            movablePlane.OnMoveEndedCallback = OnModelMoveEnded;

            movablePlane.SelectedMaterial = SelectedMaterial;
            movablePlane.SelectedCursor = SelectedCursor;
            movablePlane.SetRotation(_parentRotateTransform3D);

            var dataTransform = new TranslateTransform3D(Position.X, Position.Y, Position.Z);
            movablePlane.PlaneElement3D.Model.Transform = dataTransform;

            Children.Add(movablePlane.PlaneElement3D);
        }

        /// <summary>
        /// Clearing the callbacks stops a removed plane from raising move events through this
        /// control.
        /// </summary>
        private void RemoveMovablePlane(MovablePlane movablePlane)
        {
            movablePlane.OnMoveStartedCallback = null;
            movablePlane.OnMovingCallback = null;
            movablePlane.OnMoveEndedCallback = null;

            Children.Remove(movablePlane.PlaneElement3D);
        }

        /// <summary>
        /// Plane length is a third of the axis length. Example: 100 gives about 33.3.
        /// </summary>
        private double GetPlaneLength(double axisLength)
        {
            return axisLength / 3;
        }

        /// <summary>
        /// Plane radius is half the axis radius. Example: 2 gives 1.
        /// </summary>
        private double GetPlaneRadius(double axisRadius)
        {
            return axisRadius / 2;
        }

        /// <summary>
        /// Shared move callback for every axis and plane. It records the vector in MoveVector3D
        /// before raising ModelMoved, so handlers can also read it from the property.
        /// </summary>
        private void OnMoving(Vector3D moveVector3D)
        {
            MoveVector3D = moveVector3D;

            OnModelMoved(moveVector3D);
        }


        /// <summary>
        /// Passes null instead of EventArgs.Empty, so handlers must not dereference the args.
        /// </summary>
        protected void OnModelMoveStarted()
        {
            if (ModelMoveStarted != null)
                ModelMoveStarted(this, null);
        }

        /// <summary>
        /// The first call of a drag creates the args object, and later calls of the same drag
        /// overwrite its MoveVector3D.
        /// </summary>
        protected void OnModelMoved(Vector3D moveVector3D)
        {
            if (_modelMovedEventArgs == null)
                _modelMovedEventArgs = new ModelMovedEventArgs(moveVector3D);
            else
                _modelMovedEventArgs.MoveVector3D = moveVector3D;

            if (ModelMoved != null)
                ModelMoved(this, _modelMovedEventArgs);
        }

        /// <summary>
        /// Clearing the args before raising the event means a handler that starts a new drag gets a
        /// fresh args object.
        /// </summary>
        protected void OnModelMoveEnded()
        {
            _modelMovedEventArgs = null;

            if (ModelMoveEnded != null)
                ModelMoveEnded(this, null);
        }
    }
}
