using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.UIElements;

/// <summary>
/// VerticalPlaneUIElement3D is a WPF UIElement that can be used to add a vertical Plane 3D model into WPF 3D scene.
/// </summary>
public class VerticalPlaneUIElement3D : BaseModelUIElement3D
{
    /// <summary>
    /// Identifies the CenterPosition dependency property.
    /// </summary>
    public static readonly DependencyProperty CenterPositionProperty =
        DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(VerticalPlaneUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the Size dependency property.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register("Size", typeof(Size), typeof(VerticalPlaneUIElement3D), new PropertyMetadata(new Size(1, 1), BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateSizePropertyValue);

    /// <summary>
    /// Identifies the WidthCellsCount dependency property.
    /// </summary>
    public static readonly DependencyProperty WidthCellsCountProperty =
        DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(VerticalPlaneUIElement3D), new PropertyMetadata(1, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveIntPropertyValue);

    /// <summary>
    /// Identifies the HeightCellsCount dependency property.
    /// </summary>
    public static readonly DependencyProperty HeightCellsCountProperty =
        DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(VerticalPlaneUIElement3D), new PropertyMetadata(1, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveIntPropertyValue);



    /// <summary>
    /// VerticalPlaneUIElement3D constructor
    /// </summary>
    public VerticalPlaneUIElement3D()
    {
    }


    /// <summary>
    /// Center position of the plane
    /// </summary>
    public Point3D CenterPosition
    {
        get => (Point3D)GetValue(CenterPositionProperty);
        set => SetValue(CenterPositionProperty, value);
    }

    /// <summary>
    /// The height and width of the plane
    /// </summary>
    public Size Size
    {
        get => (Size)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }


    /// <summary>
    /// This value defines how much the plane should be divided horizontally.
    /// </summary>
    public int WidthCellsCount
    {
        get => (int)GetValue(WidthCellsCountProperty);
        set => SetValue(WidthCellsCountProperty, value);
    }

    /// <summary>
    /// This value defines how much the plane should be divided vertically.
    /// </summary>
    public int HeightCellsCount
    {
        get => (int)GetValue(HeightCellsCountProperty);
        set => SetValue(HeightCellsCountProperty, value);
    }


    /// <summary>
    /// Creates the vertical plane mesh and calls SetGeometry
    /// </summary>
    protected override void RefreshGeometry()
    {
        var planeMesh3D = new PlaneMesh3D(CenterPosition, new Vector3D(0, 0, 1), Constants.UpVector, Size, WidthCellsCount, HeightCellsCount);

        SetGeometry(planeMesh3D.Geometry);
    }
}
