using System.Windows;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    /// <summary>
    /// The ConeTubeVisual3D represents WPF visual object for the Elvozo.Meshes.TubeMesh3D.
    /// To set the properties of the ConeTube use BottomCenterPosition, HeightDirection, Segments, TopInnerRadius, BottomInnerRadius, TopOuterRadius, BottomOuterRadius and Height properties.
    /// Inherited settings from Elvozo.Visuals.BaseVisual3D.
    /// </summary>
    public class ConeTubeVisual3D : BaseModelVisual3D
    {
        /// <summary>
        /// Gets or sets the BottomCenterPosition.
        /// The BottomCenterPosition specifies the center position of the bottom end of the cone tube.
        /// </summary>
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }


        // Using a DependencyProperty as the backing store for BottomCenterPosition.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BottomCenterPositionProperty =
                DependencyProperty.Register("BottomCenterPosition", typeof(Point3D),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));


        /// <summary>
        /// Gets or sets the height direction (in which direction the tube is facing).
        /// </summary>
        public Vector3D HeightDirection
        {
            get { return (Vector3D)GetValue(HeightDirectionProperty); }
            set { SetValue(HeightDirectionProperty, value); }
        }

        // Using a DependencyProperty as the backing store for HeightDirection.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty HeightDirectionProperty =
                DependencyProperty.Register("HeightDirection", typeof(Vector3D),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(Elvozo.Common.Constants.UpVector, OnPropertyChanged));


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
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(20, OnPropertyChanged), BaseVisual3D.ValidatePositiveIntPropertyValue);


        /// <summary>
        /// Gets or sets the inner radius at the top of the cone tube.
        /// Setting this value to zero will create a cone (but it will be still considered a tube)
        /// </summary>
        public double TopInnerRadius
        {
            get { return (double)GetValue(TopInnerRadiusProperty); }
            set { SetValue(TopInnerRadiusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TopInnerRadius.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TopInnerRadiusProperty =
                DependencyProperty.Register("TopInnerRadius", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the inner radius at the bottom of the cone tube.
        /// Setting this value to zero will create a cone (but it will be still considered a tube)
        /// </summary>
        public double BottomInnerRadius
        {
            get { return (double)GetValue(BottomInnerRadiusProperty); }
            set { SetValue(BottomInnerRadiusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for BottomInnerRadius.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BottomInnerRadiusProperty =
                DependencyProperty.Register("BottomInnerRadius", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the outer radius at the top of the cone tube.
        /// </summary>
        public double TopOuterRadius
        {
            get { return (double)GetValue(TopOuterRadiusProperty); }
            set { SetValue(TopOuterRadiusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for TopOuterRadius.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty TopOuterRadiusProperty =
                DependencyProperty.Register("TopOuterRadius", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the outer radius at the bottom of the cone tube.
        /// </summary>
        public double BottomOuterRadius
        {
            get { return (double)GetValue(BottomOuterRadiusProperty); }
            set { SetValue(BottomOuterRadiusProperty, value); }
        }

        // Using a DependencyProperty as the backing store for BottomOuterRadius.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty BottomOuterRadiusProperty =
                DependencyProperty.Register("BottomOuterRadius", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the height of the cone tube,
        /// </summary>
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Height.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty HeightProperty =
                DependencyProperty.Register("Height", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(1.0, OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);


        /// <summary>
        /// Gets or sets the StartAngle.
        /// This can be used to create only a part of the full 360 degree tube
        /// </summary>
        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for StartAngle.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StartAngleProperty =
                DependencyProperty.Register("StartAngle", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(0.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Gets or sets the EndAngle.
        /// This can be used to create only a part of the full 360 degree tube
        /// </summary>
        public double EndAngle
        {
            get { return (double)GetValue(EndAngleProperty); }
            set { SetValue(EndAngleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for EndAngle.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty EndAngleProperty =
                DependencyProperty.Register("EndAngle", typeof(double),
                typeof(ConeTubeVisual3D),
                new PropertyMetadata(360.0, OnPropertyChanged), BaseVisual3D.ValidateDoublePropertyValue);


        /// <summary>
        /// Initializes a new instance of the <see cref="ConeTubeVisual3D" /> class.
        /// </summary>
        public ConeTubeVisual3D()
        {
        }

        // We need this constructor as for WPF controls
        /// <summary>
        /// Initializes a new instance of the <see cref="ConeTubeVisual3D" /> class.
        /// </summary>
        /// <param name="name">User defined name of the visual object that can be latter used in FindNamedVisuals method.</param>
        public ConeTubeVisual3D(string name) : base(name)
        {
        }


        /// <summary>
        /// RefreshGeometry is called when one of the cone tube properties was changed and forces the update of the Geometry3D
        /// </summary>
        protected override void RefreshGeometry()
        {
            var coneTubeMesh = new Elvozo.Meshes.TubeMesh3D(BottomCenterPosition, HeightDirection, BottomOuterRadius, BottomInnerRadius, TopOuterRadius, TopInnerRadius, Height, Segments, StartAngle, EndAngle);
            SetGeometry(coneTubeMesh.Geometry);
        }
    }
}
