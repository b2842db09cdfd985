using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    /// <summary>
    /// HorizontalPlaneVisual3D is producing Visual3D object that contains Model3D object with Mesh
    /// </summary>
    public class HorizontalPlaneVisual3D : BaseModelVisual3D
    {
        #region CenterPosition
        /// <summary>
        /// CenterPosition is a dependency property that defines the center position of the produced PlaneVisual3D.
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty =
          DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(HorizontalPlaneVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the center position.
        /// </summary>
        /// <value>The center position.</value>
        public Point3D CenterPosition
        {
            get => (Point3D)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }
        #endregion

        #region Size
        /// <summary>
        /// Size is a dependency property that defines the size of the produced PlaneVisual3D.
        /// 
        /// The plane geometry is produced from  -X : -Z to X : Z positions  (horizontal plane).
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
          DependencyProperty.Register("Size", typeof(Size), typeof(HorizontalPlaneVisual3D), new PropertyMetadata(new Size(1.0, 1.0), OnPropertyChanged), ValidateSizePropertyValue);

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>The size.</value>
        public Size Size
        {
            get => (Size)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }
        #endregion

        #region WidthCellsCount Property and HeightCellsCount
        /// <summary>
        /// WidthCellsCount is a dependency property that defines how many cells on the X axis are produced.
        /// </summary>
        public static readonly DependencyProperty WidthCellsCountProperty =
            DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(HorizontalPlaneVisual3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);

        /// <summary>
        /// Gets or sets the number of cells in the X asis.
        /// </summary>
        public int WidthCellsCount
        {
            get => (int) GetValue(WidthCellsCountProperty);
            set => SetValue(WidthCellsCountProperty, value);
        }

        /// <summary>
        /// HeightCellsCount is a dependency property that defines how many cells on the Z axis are produced.
        /// </summary>
        public static readonly DependencyProperty HeightCellsCountProperty =
            DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(HorizontalPlaneVisual3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);

        /// <summary>
        /// Gets or sets the number of cells in the Z asis.
        /// </summary>
        public int HeightCellsCount
        {
            get => (int) GetValue(HeightCellsCountProperty);
            set => SetValue(HeightCellsCountProperty, value);
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="HorizontalPlaneVisual3D"/> class.
        /// </summary>
        public HorizontalPlaneVisual3D()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HorizontalPlaneVisual3D"/> class.
        /// </summary>
        /// <param name="name">The name of this Visual3D object.</param>
        public HorizontalPlaneVisual3D(string name)
            : base(name)
        {

        }


        /// <summary>
        /// RefreshGeometry is used from classes that inherit from ModelVisual3DBase.
        /// It is called when one of the dependency property that has property changed handler set to OnGeometryPropertyChanged is changed.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var planeMesh = new PlaneMesh3D(CenterPosition, Constants.UpVector, new Vector3D(0, 0, -1), Size, WidthCellsCount, HeightCellsCount);

            SetGeometry(planeMesh.Geometry);
        }
    }
}
