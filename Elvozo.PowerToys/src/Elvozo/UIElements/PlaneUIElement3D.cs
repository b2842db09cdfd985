using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.UIElements;

/// <summary>
/// PlaneUIElement3D is a WPF UIElement that can be used to add a Plane 3D model into WPF 3D scene.
/// </summary>
public class PlaneUIElement3D : BaseModelUIElement3D
{
    /// <summary>
    /// Identifies the CenterPosition dependency property.
    /// </summary>
    public static readonly DependencyProperty CenterPositionProperty =
        DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(PlaneUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the Size dependency property.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register("Size", typeof(Size), typeof(PlaneUIElement3D), new PropertyMetadata(new Size(1, 1), BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateSizePropertyValue);

    /// <summary>
    /// Identifies the Normal dependency property.
    /// </summary>
    public static readonly DependencyProperty NormalProperty =
        DependencyProperty.Register("Normal", typeof(Vector3D), typeof(PlaneUIElement3D), new PropertyMetadata(Elvozo.Common.Constants.UpVector, BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the HeightDirection dependency property.
    /// </summary>
    public static readonly DependencyProperty HeightDirectionProperty =
        DependencyProperty.Register("HeightDirection", typeof(Vector3D), typeof(PlaneUIElement3D), new PropertyMetadata(new Vector3D(0, 0, -1), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the WidthCellsCount dependency property.
    /// </summary>
    public static readonly DependencyProperty WidthCellsCountProperty =
        DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(PlaneUIElement3D), new PropertyMetadata(1, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveIntPropertyValue);
    /// <summary>
    /// Identifies the HeightCellsCount dependency property.
    /// </summary>
    public static readonly DependencyProperty HeightCellsCountProperty =
        DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(PlaneUIElement3D), new PropertyMetadata(1, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveIntPropertyValue);



    /// <summary>
    /// PlaneUIElement3D constructor
    /// </summary>
    public PlaneUIElement3D()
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
    /// Normal is a direction of the normal to the plane (from front to back side).
    /// </summary>
    public Vector3D Normal
    {
        get => (Vector3D)GetValue(NormalProperty);
        set => SetValue(NormalProperty, value);
    }

    /// <summary>
    /// HeightDirection is a direction in which the height axis of the plane is going.
    /// </summary>
    public Vector3D HeightDirection
    {
        get { return (Vector3D)GetValue(HeightDirectionProperty); }
        set { SetValue(HeightDirectionProperty, value); }
    }


    /// <summary>
    /// This value defines how much the plane should be divided horizontally.
    /// </summary>
    public int WidthCellsCount
    {
        get { return (int)GetValue(WidthCellsCountProperty); }
        set { SetValue(WidthCellsCountProperty, value);  }
    }

    /// <summary>
    /// This value defines how much the plane should be divided vertically.
    /// </summary>
    public int HeightCellsCount
    {
        get { return (int)GetValue(HeightCellsCountProperty); }
        set { SetValue(HeightCellsCountProperty, value);  }
    }


    /// <summary>
    /// Creates the plane mesh and calls SetGeometry
    /// </summary>
    protected override void RefreshGeometry()
    {
        var planeMesh3D = new PlaneMesh3D(CenterPosition, Normal, HeightDirection, Size, WidthCellsCount, HeightCellsCount);

        SetGeometry(planeMesh3D.Geometry);
    }
}
