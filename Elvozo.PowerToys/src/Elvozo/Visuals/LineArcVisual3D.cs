using Elvozo.Common.Models;
using Elvozo.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    /// <summary>
    /// LineArcVisual3D enables creating 3D lines along an arc path.
    /// <para>
    /// Lines are created with the help of <see cref="Elvozo.Models.Line3DFactory"/>.
    /// </para>
    /// <para>
    /// <b>IMPORTANT: Please read the "Creating Your Own Visual3D objects.pdf" for more info about visual 3D objects.</b>
    /// </para>
    /// </summary>
    /// <seealso cref="LineVisual3D"/>
    /// <seealso cref="BasePolyLineVisual3D"/>
    /// <seealso cref="ILineVisual3D"/>
    public class LineArcVisual3D : BasePolyLineVisual3D, ILineCapVisual3D
    {
        /// <summary>
        /// Identifies the CircleCenterPosition dependency property
        /// </summary>
        public static readonly DependencyProperty CircleCenterPositionProperty =
            DependencyProperty.Register("CircleCenterPosition", typeof(Point3D), typeof(LineArcVisual3D),
                                        new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Identifies the CircleNormal dependency property
        /// </summary>
        public static readonly DependencyProperty CircleNormalProperty =
          DependencyProperty.Register("CircleNormal", typeof(Vector3D), typeof(LineArcVisual3D),
                                      new PropertyMetadata(Elvozo.Common.Constants.UpVector, OnPropertyChanged));

        /// <summary>
        /// Identifies the ZeroAngleDirectionProperty dependency property
        /// </summary>
        public static readonly DependencyProperty ZeroAngleDirectionProperty =
          DependencyProperty.Register("ZeroAngleDirection", typeof(Vector3D), typeof(LineArcVisual3D),
                                      new PropertyMetadata(Elvozo.Common.Constants.XAxis, OnPropertyChanged));

        /// <summary>
        /// Identifies the SegmentsProperty dependency property
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty =
          DependencyProperty.Register("Segments", typeof(int), typeof(LineArcVisual3D),
                                      new PropertyMetadata(30, OnPropertyChanged), IsValidSegments);

        /// <summary>
        /// Identifies the RadiusProperty dependency property
        /// </summary>
        public static readonly DependencyProperty RadiusProperty =
          DependencyProperty.Register("Radius", typeof(double), typeof(LineArcVisual3D),
                                      new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Identifies the HorizontalStretchFactorProperty dependency property
        /// </summary>
        public static readonly DependencyProperty HorizontalStretchFactorProperty =
          DependencyProperty.Register("HorizontalStretchFactor", typeof(double), typeof(LineArcVisual3D),
                                      new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets the StartAngleProperty dependency property
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
          DependencyProperty.Register("StartAngle", typeof(double), typeof(LineArcVisual3D),
                                      new PropertyMetadata(0.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);

        /// <summary>
        /// Gets or sets the EndAngle dependency property
        /// </summary>
        public static readonly DependencyProperty EndAngleProperty =
          DependencyProperty.Register("EndAngle", typeof(double), typeof(LineArcVisual3D),
                                      new PropertyMetadata(360.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);

        private Point3DCollection _positions;

        /// <summary>
        /// Gets or sets the center position (the location from where arcs starts)
        /// </summary>
        public Point3D CircleCenterPosition
        {
            get { return (Point3D)this.GetValue(CircleCenterPositionProperty); }
            set { this.SetValue(CircleCenterPositionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the circle normal vector (perpendicular to the circle plane)
        /// </summary>
        public Vector3D CircleNormal
        {
            get { return (Vector3D)this.GetValue(CircleNormalProperty); }
            set { this.SetValue(CircleNormalProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ZeroAngleDirection direction (the direction of the zero angle line)
        /// </summary>
        public Vector3D ZeroAngleDirection
        {
            get { return (Vector3D)this.GetValue(ZeroAngleDirectionProperty); }
            set { this.SetValue(ZeroAngleDirectionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the number of segments to use for the Arc rendering. The more segments will result in a smoother arc shape but will slow-down rendering.
        /// </summary>
        public int Segments
        {
            get { return (int)this.GetValue(SegmentsProperty); }
            set { this.SetValue(SegmentsProperty, value); }
        }

        private static bool IsValidSegments(object value)
        {
            return (int)value >= 0;
        }

        /// <summary>
        /// Gets or sets the arc radius
        /// </summary>
        public double Radius
        {
            get { return (double)this.GetValue(RadiusProperty); }
            set { this.SetValue(RadiusProperty, value); }
        }

        /// <summary>
        /// Gets or sets the horizontal stretch factor (if 1 then shape is circular, if not then arc will be elliptic)
        /// </summary>
        public double HorizontalStretchFactor
        {
            get { return (double)this.GetValue(HorizontalStretchFactorProperty); }
            set { this.SetValue(HorizontalStretchFactorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the start angle of the arc
        /// </summary>
        public double StartAngle
        {
            get { return (double)this.GetValue(StartAngleProperty); }
            set { this.SetValue(StartAngleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the end angle of the arc
        /// </summary>
        public double EndAngle
        {
            get { return (double)this.GetValue(EndAngleProperty); }
            set { this.SetValue(EndAngleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the start line cap. Default is LineCap.None
        /// </summary>
        public LineCap StartLineCap
        {
            get { return (LineCap)GetValue(StartLineCapProperty); }
            set { SetValue(StartLineCapProperty, value); }
        }

        /// <summary>
        /// Gets or sets the end line cap. Default is LineCap.None
        /// </summary>
        public LineCap EndLineCap
        {
            get { return (LineCap)GetValue(EndLineCapCapProperty); }
            set { SetValue(EndLineCapCapProperty, value); }
        }


        /// <summary>
        /// Default constructor for LineArcVisual3D
        /// </summary>
        public LineArcVisual3D()
        {

        }

        /// <summary>
        /// Constructor that enables specifying the name for the LineArcVisual3D
        /// </summary>
        /// <param name="name">name of visual</param>
        public LineArcVisual3D(string name) : base(name)
        {
            
        }

        /// <summary>
        /// CreateModel is called by the base BaseLineVisual3D when the Content model needs to be created.
        /// </summary>
        protected override void CreateModel()
        {
            int arcSegments = this.Segments;

            // Reuse cached positions arrays
            if (_positions == null)
            {
                _positions = new Point3DCollection(arcSegments + 1);
            }
            else
            {
                SetPositions(null, raisePropertyChangedEvent: false);
                _positions.Clear();
            }

            ArcPointGenerator.AppendArcPoints(CircleCenterPosition, CircleNormal, ZeroAngleDirection,
                                  Radius * HorizontalStretchFactor, Radius,
                                  StartAngle, EndAngle, Segments, _positions);

            SetPositions(_positions, raisePropertyChangedEvent: false);

            Content = Elvozo.Models.Line3DFactory.GetArcModel(_positions, StartAngle, EndAngle, Segments,
                                  LineThickness, LineColor, StartLineCap, EndLineCap, MiterLimit, false, this, null);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
