using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    public class TubeVisual3D : BaseModelVisual3D
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the BottomCenterPosition
        /// </summary>
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="BottomCenterPositionProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BottomCenterPositionProperty = DependencyProperty.Register(DepPropName(), typeof(Point3D), typeof(TubeVisual3D),
                                                                                                              new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));


        /// <summary>
        /// Gets or sets the HeightDirection
        /// </summary>
        public Vector3D HeightDirection
        {
            get { return (Vector3D)GetValue(HeightDirectionProperty); }
            set { SetValue(HeightDirectionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="HeightDirection"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeightDirectionProperty = DependencyProperty.Register(DepPropName(), typeof(Vector3D), typeof(TubeVisual3D),
                                                                                                              new PropertyMetadata(Elvozo.Common.Constants.UpVector, BaseVisual3D.OnPropertyChanged));
        

        /// <summary>
        /// Gets or sets the Segments
        /// </summary>
        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Segments"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TubeVisual3D), new PropertyMetadata(20, BaseVisual3D.OnPropertyChanged), 
                                                                                                 BaseVisual3D.ValidatePositiveIntPropertyValue);



        /// <summary>
        /// Gets or sets the OuterRadius
        /// </summary>
        public double OuterRadius
        {
            get { return (double)GetValue(OuterRadiusProperty); }
            set { SetValue(OuterRadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="OuterRadius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty OuterRadiusProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubeVisual3D), new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged), 
                                                                                                    BaseVisual3D.ValidateDoublePropertyValue);

        /// <summary>
        /// Gets or sets the InnerRadius
        /// </summary>
        public double InnerRadius
        {
            get { return (double)GetValue(InnerRadiusProperty); }
            set { SetValue(InnerRadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="InnerRadius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty InnerRadiusProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubeVisual3D), new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged),
                                                                                                    BaseVisual3D.ValidateDoublePropertyValue);


      
        
        /// <summary>
        /// Gets or sets the Height
        /// </summary>
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Height"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubeVisual3D), new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged),
                                                                                                BaseVisual3D.ValidateDoublePropertyValue);
        

        /// <summary>
        /// Gets or sets the StartAngle
        /// </summary>
        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="StartAngle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubeVisual3D), new PropertyMetadata(0.0, BaseVisual3D.OnPropertyChanged),
                                                                                                   BaseVisual3D.ValidateDoublePropertyValue);
        


        /// <summary>
        /// Gets or sets the EndAngle
        /// </summary>
        public double EndAngle
        {
            get { return (double)GetValue(EndAngleProperty); }
            set { SetValue(EndAngleProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="EndAngle"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubeVisual3D), new PropertyMetadata(360.0, BaseVisual3D.OnPropertyChanged),
                                                                                                   BaseVisual3D.ValidateDoublePropertyValue);

        #endregion


        #region Constructors and Initialization

        /// <summary>
        /// Default constructor
        /// </summary>
        public TubeVisual3D()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name.</param>
        public TubeVisual3D(string name)
            : base(name)
        {
        }

        #endregion

        #region Overrides

        protected override void RefreshGeometry()
        {
            var tubeMesh3D = new TubeMesh3D(this.BottomCenterPosition, this.HeightDirection, this.OuterRadius, this.InnerRadius, this.OuterRadius, this.InnerRadius, 
                                            this.Height, this.Segments, this.StartAngle, this.EndAngle);
            SetGeometry(tubeMesh3D.Geometry);
        }
        #endregion
    }
}
