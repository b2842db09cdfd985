using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvozo.Common;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;
using Elvozo.Common.EventManager3D;
using Elvozo.Meshes;
using System.Diagnostics.CodeAnalysis;

namespace Elvozo.Visuals
{
    /// <summary>
    /// VerticalPlaneVisual3D is Visual3D object for simple mesh creation and 3D visualization.
    /// Visualization is based on the Model3D object that is created on any change of the properties.
    /// </summary>
    /// <seealso cref="BaseModelVisual3D" />
    public class VerticalPlaneVisual3D : BaseModelVisual3D
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VerticalPlaneVisual3D"/> class.
        /// </summary>
        public VerticalPlaneVisual3D()
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="VerticalPlaneVisual3D"/> class.
        /// </summary>
        /// <param name="name">Name of the Visual3D.</param>
        public VerticalPlaneVisual3D(string name)
            : base(name)
        {
        }


        #region CenterPosition
        public static readonly DependencyProperty CenterPositionProperty =
            DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(VerticalPlaneVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }
        #endregion

        #region Size
        /// <summary>
        /// Identifies the <see cref="Size"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(Size), typeof(VerticalPlaneVisual3D),
            new PropertyMetadata(new Size(1, 1), OnPropertyChanged), ValidateSizePropertyValue);

        /// <summary>
        /// Gets or sets the size of the mesh that represents this Visual3D.
        /// </summary>
        public Size Size
        {
            get { return (Size)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
        #endregion

        #region WidthCellsCount
        public static readonly DependencyProperty WidthCellsCountProperty =
            DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(VerticalPlaneVisual3D),
                new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);

        public int WidthCellsCount
        {
            get { return (int)GetValue(WidthCellsCountProperty); }
            set { SetValue(WidthCellsCountProperty, value); }
        }
        #endregion

        #region HeightCellsCount
        public static readonly DependencyProperty HeightCellsCountProperty =
            DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(VerticalPlaneVisual3D),
                new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);

        public int HeightCellsCount
        {
            get { return (int)GetValue(HeightCellsCountProperty); }
            set { SetValue(HeightCellsCountProperty, value); }
        }
        #endregion



        /// <summary>
        /// RefreshGeometry is used to create/update the Geometry property.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var plane = new PlaneMesh3D(CenterPosition, new Vector3D(0, 0, 1), Constants.UpVector, Size, WidthCellsCount, HeightCellsCount);

            SetGeometry(plane.Geometry);
        }
    }
}
