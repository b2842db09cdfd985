using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Meshes;
using Elvozo.Models;

namespace Elvozo.Visuals
{
    /// <summary>
    /// SphericalZoneVisual3D can be used to show just a part of a sphere (spherical zone).
    /// </summary>
    public class SphericalZoneVisual3D : BaseModelVisual3D
    {
        /// <summary>
        /// CenterPosition
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register("CenterPosition", typeof(Point3D),
            typeof(SphericalZoneVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets a value that indicates the position of the center of the zone.
        /// <para>Default value: 0, 0, 0</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        
        /// <summary>
        /// Direction - The axis direction of the central axis of the zone
        /// </summary>
        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register("Direction", typeof(Vector3D),
            typeof(SphericalZoneVisual3D), new PropertyMetadata(new Vector3D(0, 1, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets a value that indicates the direction of the sphere zone.
        /// <para>Default value: 0, 1, 0</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public Vector3D Direction
        {
            get { return (Vector3D)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }


        /// <summary>
        /// Identifies the CircularSegments dependency property.
        /// </summary>
        public static readonly DependencyProperty CircularSegmentsProperty = DependencyProperty.Register("CircularSegments",
            typeof(int), typeof(SphericalZoneVisual3D), new PropertyMetadata(30, OnPropertyChanged), (a) => (int)a >= 3);

        /// <summary>
        /// Gets or sets a value that defines the number of segments around the zone (smoothness of the circular edge that defines the zone).
        /// Larger number means more smooth - but creates much more triangle indices and therefore it is slower when rotating or moving the 3D object.
        /// <para>Default value: 30</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public int CircularSegments
        {
            get { return (int)GetValue(CircularSegmentsProperty); }
            set { SetValue(CircularSegmentsProperty, value); }
        }

        /// <summary>
        /// Identifies the DirectionalSegments dependency property.
        /// </summary>
        public static readonly DependencyProperty DirectionalSegmentsProperty = DependencyProperty.Register("DirectionalSegments",
            typeof(int), typeof(SphericalZoneVisual3D), new PropertyMetadata(15, OnPropertyChanged), (a) => (int)a >= 1);

        /// <summary>
        /// Gets or sets a value that defines the number of segments in the Direction of the zone (smoothness of the zone).
        /// Larger number means more smooth - but creates much more triangle indices and therefore it is slower when rotating or moving the 3D object.
        /// <para>Default value: 15</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public int DirectionalSegments
        {
            get { return (int)GetValue(DirectionalSegmentsProperty); }
            set { SetValue(DirectionalSegmentsProperty, value); }
        }

        /// <summary>
        /// Identifies the CircularRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty CircularRadiusProperty = DependencyProperty.Register("CircularRadius", typeof(double),
            typeof(SphericalZoneVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets a value that specifies the radius of the circular edge of the zone.
        /// <para>Default value: 1.0</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public double CircularRadius
        {
            get { return (double)GetValue(CircularRadiusProperty); }
            set { SetValue(CircularRadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the DirectionalRadius dependency property.
        /// </summary>
        public static readonly DependencyProperty DirectionalRadiusProperty = DependencyProperty.Register("DirectionalRadius",
            typeof(double), typeof(SphericalZoneVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);
        
        /// <summary>
        /// Gets or sets a value that specifies the radius of the zone in the Direction.
        /// <para>Default value: 1.0</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public double DirectionalRadius
        {
            get { return (double)GetValue(DirectionalRadiusProperty); }
            set { SetValue(DirectionalRadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the ZoneStartAngle dependency property.
        /// </summary>
        public static readonly DependencyProperty ZoneStartAngleProperty = DependencyProperty.Register("ZoneStartAngle", typeof(double),
            typeof(SphericalZoneVisual3D), new PropertyMetadata(90.0, OnPropertyChanged));

        /// <summary>
        /// Gets or sets a value that specifies the start angle of the zone in the range from 0 to 180 degrees.
        /// <para>Default value: 90</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public double ZoneStartAngle
        {
            get { return (double)GetValue(ZoneStartAngleProperty); }
            set { SetValue(ZoneStartAngleProperty, value); }
        }

        /// <summary>
        /// Identifies the ZoneEndAngle dependency property.
        /// </summary>
        public static readonly DependencyProperty ZoneEndAngleProperty = DependencyProperty.Register("ZoneEndAngle", typeof(double),
            typeof(SphericalZoneVisual3D), new PropertyMetadata(180.0, OnPropertyChanged));

        /// <summary>
        /// Gets or sets a value that specifies the end angle of the zone in the range from 0 to 180 degrees.
        /// <para>Default value: 180</para>
        /// </summary>
        [Category(Constants.DependencyPropertyCategoryBaseParameters)]
        public double ZoneEndAngle
        {
            get { return (double)GetValue(ZoneEndAngleProperty); }
            set { SetValue(ZoneEndAngleProperty, value); }
        }


        /// <summary>
        /// Initializes a new instance of the SphericalZoneVisual3D class.
        /// </summary>
        public SphericalZoneVisual3D()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SphericalZoneVisual3D class.
        /// </summary>
        /// <param name="name">Name of the visual - this is used only for identification.</param>
        public SphericalZoneVisual3D(string name)
            : base(name)
        {
        }

        /// <summary>
        /// This method is called when the visual3D object needs to update its 3D content.
        /// This class creates SphericalZoneMesh3D and sets it to the Geometry property.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var sphericalZoneMesh = new SphericalZoneMesh3D(CenterPosition, Direction, CircularRadius, DirectionalRadius, ZoneStartAngle, ZoneEndAngle, CircularSegments, DirectionalSegments);
            var geometry = sphericalZoneMesh.Geometry;

            SetGeometry(geometry);
        }
    }
}
