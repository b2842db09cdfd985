using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    /// <summary>
    /// The ConeVisual3D represents WPF visual object for the Elvozo.Meshes.ConeMesh3D.
    /// To set the properties of the Cone use BottomCenterPosition, Segments, TopRadius, BottomRadius and Height properties.
    /// Inherited settings from Elvozo.Visuals.BaseVisual3D.
    /// </summary>
    public class ConeVisual3D : BaseModelVisual3D
    {
        /// <summary>
        /// Gets or sets the BottomCenterPosition.
        /// The BottomCenterPosition specifies the center position of the bottom end of the cone.
        /// </summary>
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }


        // Using a DependencyProperty as the backing store for BottomCenterPosition.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BottomCenterPositionProperty =
                DependencyProperty.Register("BottomCenterPosition", typeof(Point3D),
                typeof(ConeVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));


        /// <summary>
        /// Gets or sets the Segments.
        /// </summary>
        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Segments.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SegmentsProperty =
                DependencyProperty.Register("Segments", typeof(int),
                typeof(ConeVisual3D),
                new PropertyMetadata(20, OnPropertyChanged), BaseVisual3D.ValidatePositiveIntPropertyValue);


        /// <summary>
        /// Gets or sets the top radius of the cone.
        /// </summary>
        public double TopRadius
        {
            get { return (double)GetValue(TopRadiusProperty); }
            set { SetValue(TopRadiusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TopRadius.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TopRadiusProperty =
                DependencyProperty.Register("TopRadius", typeof(double),
                typeof(ConeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the bottom radius of the cone.
        /// </summary>
        public double BottomRadius
        {
            get { return (double)GetValue(BottomRadiusProperty); }
            set { SetValue(BottomRadiusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for BottomRadius.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BottomRadiusProperty =
                DependencyProperty.Register("BottomRadius", typeof(double),
                typeof(ConeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the height of the cone.
        /// </summary>
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Height.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty HeightProperty =
                DependencyProperty.Register("Height", typeof(double),
                typeof(ConeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);


        /// <summary>
        /// Gets or sets a value indicating whether the created cone should be created with smoothed or with flat surface normals.
        /// The default value is true (smooth surface normals)
        /// </summary>
        public bool IsSmooth
        {
            get { return (bool)GetValue(IsSmoothProperty); }
            set { SetValue(IsSmoothProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsSmoothe.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsSmoothProperty =
                DependencyProperty.Register("IsSmooth", typeof(bool),
                typeof(ConeVisual3D),
                new PropertyMetadata(true, OnPropertyChanged));



        /// <summary>
        /// Initializes a new instance of the <see cref="ConeVisual3D" /> class.
        /// </summary>
        public ConeVisual3D()
        {
        }

        // We need this constructor as for WPF controls
        /// <summary>
        /// Initializes a new instance of the <see cref="ConeVisual3D" /> class.
        /// </summary>
        /// <param name="name">User defined name of the visual object that can be latter used in FindNamedVisuals method.</param>
        public ConeVisual3D(string name) : base(name)
        {
        }


        /// <summary>
        /// RefreshGeometry is called when one of the cone properties was changed and forces the update of the Geometry3D
        /// </summary>
        protected override void RefreshGeometry()
        {
            var coneMesh = new Elvozo.Meshes.ConeMesh3D(BottomCenterPosition, TopRadius, BottomRadius, Height, Segments, IsSmooth);
            SetGeometry(coneMesh.Geometry);
        }
    }
}
