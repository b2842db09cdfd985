using Elvozo.Common;
using Elvozo.Meshes;
using System.Windows;
using System.Windows.Media.Media3D;
#pragma warning disable

namespace Elvozo.Visuals
{
    /// <summary>
    /// CircleVisual3D represents a scene node that contains a GeometryModel3D that has 
    /// a circle mesh. The MeshGeometry3D is generated with the CircleMesh3D class.
    /// </summary>
    public class CircleVisual3D : BaseModelVisual3D
    {
        #region Constructors
        public CircleVisual3D() { }
        public CircleVisual3D(string name) : base(name) { }
        #endregion

        #region CenterPosition
        public static readonly DependencyProperty CenterPositionProperty =
          DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(CircleVisual3D),
             new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the CircleVisual3D center position.
        /// The dependency property's default value is (0,0,0).
        /// </summary>
        public Point3D CenterPosition
        {
            get => (Point3D)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }
        #endregion

        #region Normal
        public static readonly DependencyProperty NormalProperty =
          DependencyProperty.Register("Normal", typeof(Vector3D), typeof(CircleVisual3D),
             new PropertyMetadata(new Vector3D(0, 0, 1), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the circle normal vector (the direction the circle is looking at).
        /// The dependency property's default value is (0,0,1).
        /// </summary>
        public Vector3D Normal
        {
            get => (Vector3D)GetValue(NormalProperty);
            set => SetValue(NormalProperty, value);
        }
        #endregion

        #region UpDirection
        /// <summary>
        /// Identifies the UpDirection dependency property.
        /// </summary>
        public static readonly DependencyProperty UpDirectionProperty =
            DependencyProperty.Register("UpDirection", typeof(Vector3D), typeof(CircleVisual3D),
                new PropertyMetadata(Constants.UpVector, OnPropertyChanged));

        /// <summary>
        /// Gets or sets a Vector3D that defines the direction that should be considered as "up" when generating the circle mesh.
        /// The dependency property's default value is Constants.UpVector.
        /// </summary>
        public Vector3D UpDirection
        {
            get { return (Vector3D)GetValue(UpDirectionProperty); }
            set { SetValue(UpDirectionProperty, value); }
        }
        #endregion

        #region Segments
        public static readonly DependencyProperty SegmentsProperty =
          DependencyProperty.Register("Segments", typeof(int), typeof(CircleVisual3D),
             new PropertyMetadata(30, OnPropertyChanged), Validate);

        /// <summary>
        /// Gets or sets the number of circle segments.
        /// The dependency property's default value is 30.
        /// </summary>
        public int Segments
        {
            get => (int)GetValue(SegmentsProperty);
            set => SetValue(SegmentsProperty, value);
        }

        private static bool Validate(object value)
        {
            return ((int)value >= 3); // at least 3 segments
        }
        #endregion

        #region Radius
        public static readonly DependencyProperty RadiusProperty =
          DependencyProperty.Register("Radius", typeof(double), typeof(CircleVisual3D),
             new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets the CircleVisual3D radius.
        /// The dependency property's default value is 1.
        /// </summary>
        public double Radius
        {
            get => (double)GetValue(RadiusProperty);
            set => SetValue(RadiusProperty, value);
        }
        #endregion


        #region RefreshGeometry
        /// <summary>
        /// This method creates the circle MeshGeometry3D and sets it as the geometry of this visual.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var circleMesh = new CircleMesh3D(CenterPosition, Normal, UpDirection, Radius, Segments);

            SetGeometry(circleMesh.Geometry);
        }
        #endregion
    }
}
