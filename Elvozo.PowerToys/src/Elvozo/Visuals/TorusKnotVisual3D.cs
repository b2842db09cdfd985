using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    public class TorusKnotVisual3D : BaseModelVisual3D
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the CenterPosition
        /// </summary>
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="CenterPosition"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register(DepPropName(), typeof(Point3D), typeof(TorusKnotVisual3D), new PropertyMetadata(new Point3D(0,0,0),
                                                                                                                                                                                 BaseVisual3D.OnPropertyChanged));
        /// <summary>
        /// Gets or sets the P
        /// </summary>
        public int P
        {
            get { return (int)GetValue(PProperty); }
            set { SetValue(PProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="P"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TorusKnotVisual3D), new PropertyMetadata(1, BaseVisual3D.OnPropertyChanged));


        /// <summary>
        /// Gets or sets the Q
        /// </summary>
        public int Q
        {
            get { return (int)GetValue(QProperty); }
            set { SetValue(QProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Q"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty QProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TorusKnotVisual3D), new PropertyMetadata(0, BaseVisual3D.OnPropertyChanged));



        /// <summary>
        /// Gets or sets the USegments
        /// </summary>
        public int USegments
        {
            get { return (int)GetValue(USegmentsProperty); }
            set { SetValue(USegmentsProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="USegments"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty USegmentsProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TorusKnotVisual3D), new PropertyMetadata(30, BaseVisual3D.OnPropertyChanged));


        /// <summary>
        /// Gets or sets the VSegments
        /// </summary>
        public int VSegments
        {
            get { return (int)GetValue(VSegmentsProperty); }
            set { SetValue(VSegmentsProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="VSegments"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty VSegmentsProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TorusKnotVisual3D), new PropertyMetadata(30, BaseVisual3D.OnPropertyChanged));




        /// <summary>
        /// Gets or sets the Radius1
        /// </summary>
        public double Radius1
        {
            get { return (double)GetValue(Radius1Property); }
            set { SetValue(Radius1Property, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Radius1"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty Radius1Property = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TorusKnotVisual3D),
                                                                                                          new PropertyMetadata(5.0, BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets the Radius2
        /// </summary>
        public double Radius2
        {
            get { return (double)GetValue(Radius2Property); }
            set { SetValue(Radius2Property, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Radius2"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty Radius2Property = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TorusKnotVisual3D),
                                                                                                          new PropertyMetadata(2.0, BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Gets or sets the Radius3
        /// </summary>
        public double Radius3
        {
            get { return (double)GetValue(Radius3Property); }
            set { SetValue(Radius3Property, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Radius3"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty Radius3Property = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TorusKnotVisual3D),
                                                                                                          new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);




        private bool _calculateNormals;
        public bool CalculateNormals
        {
            get { return _calculateNormals; }
            set { _calculateNormals = value; }
        }

        #endregion

        #region Constructors and Initialization

        /// <summary>
        /// Default constructor
        /// </summary>
        public TorusKnotVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name.</param>
        public TorusKnotVisual3D(string name)
            : base(name)
        {
            CalculateNormals = true;
        }

        #endregion

        #region Overrides

        protected override void RefreshGeometry()
        {
            var torusKnotMesh = new TorusKnotMesh3D(CenterPosition, P, Q, Radius1, Radius2, Radius3, USegments, VSegments, CalculateNormals);
            SetGeometry(torusKnotMesh.Geometry);
        }

        #endregion
    }
}
