using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    /// <summary>
    /// Helper BaseModelVisual3D object that creates and shows a TubeLineMesh3D
    /// </summary>
    public class TubeLineVisual3D : BaseModelVisual3D
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the StartPosition
        /// </summary>
        public Point3D StartPosition
        {
            get { return (Point3D)GetValue(StartPositionProperty); }
            set { SetValue(StartPositionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="StartPosition"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty StartPositionProperty = DependencyProperty.Register(DepPropName(), typeof(Point3D), typeof(TubeLineVisual3D),
                                                                                                      new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));



        /// <summary>
        /// Gets or sets the EndPosition
        /// </summary>
        public Point3D EndPosition
        {
            get { return (Point3D)GetValue(EndPositionProperty); }
            set { SetValue(EndPositionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="EndPosition"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EndPositionProperty = DependencyProperty.Register(DepPropName(), typeof(Point3D), typeof(TubeLineVisual3D),
                                                                                                    new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));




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
        public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TubeLineVisual3D), new PropertyMetadata(10, BaseVisual3D.OnPropertyChanged),
                                                                                                 BaseVisual3D.ValidatePositiveIntPropertyValue);


        /// <summary>
        /// Gets or sets the Radius
        /// </summary>
        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Radius"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubeLineVisual3D), new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged),
                                                                                               BaseVisual3D.ValidateDoublePropertyValue);



        public bool GenerateTextureCoordinates
        {
            get { return (bool)GetValue(GenerateTextureCoordinatesProperty); }
            set { SetValue(GenerateTextureCoordinatesProperty, value); }
        }

        public static readonly DependencyProperty GenerateTextureCoordinatesProperty = DependencyProperty.Register(DepPropName(), typeof(bool), typeof(TubeLineVisual3D), new PropertyMetadata(true, BaseVisual3D.OnPropertyChanged));


        /// <summary>
        /// Gets or sets the IsStartPositionClosed
        /// </summary>
        public bool IsStartPositionClosed
        {
            get { return (bool)GetValue(IsStartPositionClosedProperty); }
            set { SetValue(IsStartPositionClosedProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="IsStartPositionClosedProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsStartPositionClosedProperty = DependencyProperty.Register(DepPropName(), typeof(bool), typeof(TubeLineVisual3D), new PropertyMetadata(true, BaseVisual3D.OnPropertyChanged));


        /// <summary>
        /// Gets or sets the IsEndPositionClosed
        /// </summary>
        public bool IsEndPositionClosed
        {
            get { return (bool)GetValue(IsEndPositionClosedProperty); }
            set { SetValue(IsEndPositionClosedProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="IsEndPositionClosedProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsEndPositionClosedProperty = DependencyProperty.Register(DepPropName(), typeof(bool), typeof(TubeLineVisual3D), new PropertyMetadata(true, BaseVisual3D.OnPropertyChanged));
        #endregion


        #region Constructors and Initialization

        /// <summary>
        /// Default constructor
        /// </summary>
        public TubeLineVisual3D()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name.</param>
        public TubeLineVisual3D(string name)
            : base(name)
        {
        }

        #endregion

        #region Overrides

        protected override void RefreshGeometry()
        {
            var tubeLineMesh3D = new TubeLineMesh3D(this.StartPosition, this.EndPosition, this.Radius, this.Segments, this.GenerateTextureCoordinates, this.IsStartPositionClosed, this.IsEndPositionClosed);
            SetGeometry(tubeLineMesh3D.Geometry);
        }
        #endregion
    }
}
