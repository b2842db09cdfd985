/*
 * Wraps a CylinderMesh3D in a BaseModelUIElement3D so that a cylinder can be set up from XAML or
 * bindings. Each of its five dependency properties registers OnPropertyChanged. RefreshGeometry
 * builds a new mesh from the current values of all five and hands its Geometry to SetGeometry.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Meshes;
using Constants = Elvozo.Common.Constants;

namespace Elvozo.UIElements
{
    /// <summary>
    /// CylinderUIElement3D class extends the ModelUIElement3D class and creates a ModelVisual3D with Cylinder mesh 3D object.
    /// </summary>
    public class CylinderUIElement3D : BaseModelUIElement3D
    {
        public CylinderUIElement3D()
        {
        }


        #region Dependency properties

        /// <summary>
        /// Defaults to the origin and is the first argument of the CylinderMesh3D constructor.
        /// </summary>
        public static readonly DependencyProperty BottomCenterPositionProperty = DependencyProperty.Register("BottomCenterPosition", typeof(Point3D), typeof(CylinderUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }

        /// <summary>
        /// The default is 20 segments, and candidate values go through
        /// ValidatePositiveIntPropertyValue.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register("Segments", typeof(int), typeof(CylinderUIElement3D), new PropertyMetadata(20, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }

        /// <summary>
        /// The cylinder takes a single radius, where the cone takes a top and a bottom radius.
        /// Radius shares ValidatePositiveDoublePropertyValue with Height, and both default to 1.0.
        /// </summary>
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register("Radius", typeof(double), typeof(CylinderUIElement3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);
        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(CylinderUIElement3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public static readonly DependencyProperty IsSmoothProperty = DependencyProperty.Register("IsSmooth", typeof(bool), typeof(CylinderUIElement3D), new PropertyMetadata(true, OnPropertyChanged));
        public bool IsSmooth
        {
            get { return (bool)GetValue(IsSmoothProperty); }
            set { SetValue(IsSmoothProperty, value); }
        }

        #endregion

        /// <summary>
        /// Reads all five properties when called and creates a new mesh rather than updating the
        /// previous geometry in place.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var cylinderMesh = new CylinderMesh3D(BottomCenterPosition, Radius, Height, Segments, IsSmooth);
            SetGeometry(cylinderMesh.Geometry);
        }
    }
}
