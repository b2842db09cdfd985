/*
 * Shows a flat grid mesh in a BaseModelUIElement3D. PlaneMesh3D builds the grid from a center, a
 * two-dimensional Size and a cell count along each edge. The two direction vectors are fixed in
 * RefreshGeometry, so only position, extent and subdivision come from properties. Each property
 * registers OnPropertyChanged, and a refresh rebuilds the mesh from scratch.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Meshes;
using Constants = Elvozo.Common.Constants;
using Point = System.Windows.Point;

namespace Elvozo.UIElements
{
    /// <summary>
    /// HorizontalPlaneUIElement3D class extends the ModelUIElement3D class and creates a ModelVisual3D with PlaneMesh3D folded in XZ plane.
    /// </summary>
    public class HorizontalPlaneUIElement3D : BaseModelUIElement3D
    {
        public HorizontalPlaneUIElement3D()
        {
        }


        #region Dependency properties

        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(HorizontalPlaneUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        /// <summary>
        /// The extent is a System.Windows.Size with a width and a height, not a Size3D. It defaults
        /// to 1 by 1 and is checked by ValidateSizePropertyValue.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(System.Windows.Size), typeof(HorizontalPlaneUIElement3D), new PropertyMetadata(new System.Windows.Size(1, 1), OnPropertyChanged), ValidateSizePropertyValue);
        public System.Windows.Size Size
        {
            get { return (System.Windows.Size)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }


        /// <summary>
        /// Both cell counts default to 1, which gives a single cell. With WidthCellsCount 4 and
        /// HeightCellsCount 2, the mesh is asked for a 4 by 2 grid. Both counts use
        /// ValidatePositiveIntPropertyValue.
        /// </summary>
        public static readonly DependencyProperty WidthCellsCountProperty = DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(HorizontalPlaneUIElement3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int WidthCellsCount
        {
            get { return (int)GetValue(WidthCellsCountProperty); }
            set { SetValue(WidthCellsCountProperty, value); }
        }

        public static readonly DependencyProperty HeightCellsCountProperty = DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(HorizontalPlaneUIElement3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int HeightCellsCount
        {
            get { return (int)GetValue(HeightCellsCountProperty); }
            set { SetValue(HeightCellsCountProperty, value); }
        }


        #endregion


        protected override void RefreshGeometry()
        {
            // Constants.UpVector and (0, 0, -1), a vector along negative Z, are passed as fixed
            // orientation arguments. No property of this element changes them.
            var planeMesh = new PlaneMesh3D(CenterPosition, Constants.UpVector, new Vector3D(0, 0, -1), Size, WidthCellsCount, HeightCellsCount);
            SetGeometry(planeMesh.Geometry);
        }
    }
}
