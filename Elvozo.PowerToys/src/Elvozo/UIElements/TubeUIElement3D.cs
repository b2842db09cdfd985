using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.UIElements;

/// <summary>
/// TubeUIElement3D is a WPF UIElement that can be used to add a Tube (pipe without top or bottom) 3D model into WPF 3D scene.
/// </summary>
public class TubeUIElement3D : BaseModelUIElement3D
{
    /// <summary>
    /// Identifies the BottomCenterPosition dependency property.
    /// </summary>
    public static readonly DependencyProperty BottomCenterPositionProperty =
        DependencyProperty.Register("BottomCenterPosition", typeof(Point3D), typeof(TubeUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the Segments dependency property.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register("Segments", typeof(int), typeof(TubeUIElement3D), new PropertyMetadata(20, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveIntPropertyValue);

    /// <summary>
    /// Identifies the OuterRadius dependency property.
    /// </summary>
    public static readonly DependencyProperty OuterRadiusProperty =
        DependencyProperty.Register("OuterRadius", typeof(double), typeof(TubeUIElement3D), new PropertyMetadata(1.0, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateDoublePropertyValue);

    /// <summary>
    /// Identifies the InnerRadius dependency property.
    /// </summary>
    public static readonly DependencyProperty InnerRadiusProperty =
        DependencyProperty.Register("InnerRadius", typeof(double), typeof(TubeUIElement3D), new PropertyMetadata(1.0, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateDoublePropertyValue);

    /// <summary>
    /// Identifies the Height dependency property.
    /// </summary>
    public static readonly DependencyProperty HeightProperty =
        DependencyProperty.Register("Height", typeof(double), typeof(TubeUIElement3D), new PropertyMetadata(1.0, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveDoublePropertyValue);


    /// <summary>
    /// TubeUIElement3D constructor
    /// </summary>
    public TubeUIElement3D()
    {
    }


    /// <summary>
    /// Center position of the bottom center of the Tube
    /// </summary>
    public Point3D BottomCenterPosition
    {
        get => (Point3D)GetValue(BottomCenterPositionProperty);
        set => SetValue(BottomCenterPositionProperty, value);
    }


    /// <summary>
    /// Number of segments to add to the tube. This defines the roundness of the tube.
    /// </summary>
    public int Segments
    {
        get => (int)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    /// <summary>
    /// OuterRadius sets the radius of the outer surface of the tube
    /// </summary>
    public double OuterRadius
    {
        get => (double)GetValue(OuterRadiusProperty);
        set => SetValue(OuterRadiusProperty, value);
    }

    /// <summary>
    /// InnerRadius sets the radius of the inner surface of the tube
    /// </summary>
    public double InnerRadius
    {
        get => (double)GetValue(InnerRadiusProperty);
        set => SetValue(InnerRadiusProperty, value);
    }

    /// <summary>
    /// Height sets the height of the tube
    /// </summary>
    public double Height
    {
        get => (double)GetValue(HeightProperty);
        set => SetValue(HeightProperty, value);
    }

    /// <summary>
    /// Creates the tube mesh and calls SetGeometry
    /// </summary>
    protected override void RefreshGeometry()
    {
        var tube3D = new TubeMesh3D(BottomCenterPosition, OuterRadius, InnerRadius, Height, Segments);

        SetGeometry(tube3D.Geometry);
    }
}
