using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    /// <summary>
    /// Helper BaseModelVisual3D object that creates and shows a TubePathMesh3D
    /// </summary>
    public class TubePathVisual3D : BaseModelVisual3D
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the PathPositions
        /// </summary>
        public Point3DCollection PathPositions
        {
            get { return (Point3DCollection)GetValue(PathPositionsProperty); }
            set { SetValue(PathPositionsProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="PathPositionsProperty"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PathPositionsProperty = DependencyProperty.Register(DepPropName(), typeof(Point3DCollection), typeof(TubePathVisual3D),
                                                                                                      new PropertyMetadata(null, BaseVisual3D.OnPropertyChanged));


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
        public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(DepPropName(), typeof(int), typeof(TubePathVisual3D), new PropertyMetadata(10, BaseVisual3D.OnPropertyChanged),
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
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TubePathVisual3D), new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged),
                                                                                                BaseVisual3D.ValidateDoublePropertyValue);



        /// <summary>
        /// Gets or sets the GenerateTextureCoordinates
        /// </summary>
        public bool GenerateTextureCoordinates
        {
            get { return (bool)GetValue(GenerateTextureCoordinatesProperty); }
            set { SetValue(GenerateTextureCoordinatesProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="GenerateTextureCoordinates"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty GenerateTextureCoordinatesProperty = DependencyProperty.Register(DepPropName(), typeof(bool), typeof(TubePathVisual3D), 
                                                                    new PropertyMetadata(true, BaseVisual3D.OnPropertyChanged));



        /// <summary>
        /// Gets or sets the IsTubeClosed
        /// </summary>
        public bool IsTubeClosed
        {
            get { return (bool)GetValue(IsTubeClosedProperty); }
            set { SetValue(IsTubeClosedProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="IsTubeClosed"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsTubeClosedProperty = DependencyProperty.Register(DepPropName(), typeof(bool), typeof(TubePathVisual3D), 
                                                                                                     new PropertyMetadata(true, BaseVisual3D.OnPropertyChanged));




        /// <summary>
        /// Gets or sets the IsPathClosed
        /// </summary>
        public bool IsPathClosed
        {
            get { return (bool)GetValue(IsPathClosedProperty); }
            set { SetValue(IsPathClosedProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="IsPathClosed"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsPathClosedProperty = DependencyProperty.Register(DepPropName(), typeof(bool), typeof(TubePathVisual3D), new PropertyMetadata(false, BaseVisual3D.OnPropertyChanged));

        #endregion

        #region Constructors and Initialization

        /// <summary>
        /// Default constructor
        /// </summary>
        public TubePathVisual3D()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name.</param>
        public TubePathVisual3D(string name)
            : base(name)
        {
        }

        #endregion

        #region Overrides

        protected override void RefreshGeometry()
        {
            var pathPositions = this.PathPositions;
            if (pathPositions == null || pathPositions.Count < 1)
                return;

            var tubePathMesh3D = new TubePathMesh3D(pathPositions, this.Radius, this.IsTubeClosed, this.IsPathClosed, this.GenerateTextureCoordinates, this.Segments);
            SetGeometry(tubePathMesh3D.Geometry);
        }
        #endregion
    }
}
