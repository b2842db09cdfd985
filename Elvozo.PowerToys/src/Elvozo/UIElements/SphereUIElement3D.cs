using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.UIElements;

/// <summary>
/// SphereUIElement3D is a WPF UIElement that can be used to add a Sphere 3D model into WPF 3D scene.
/// </summary>
public class SphereUIElement3D : BaseModelUIElement3D
{
    /// <summary>
    /// Identifies the CenterPosition dependency property.
    /// </summary>
    public static readonly DependencyProperty CenterPositionProperty =
        DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(SphereUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the Segments dependency property.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register("Segments", typeof(int), typeof(SphereUIElement3D), new PropertyMetadata(30, BaseUIElement3D.OnPropertyChanged), value => (int)value >= 3);

    /// <summary>
    /// Identifies the Radius dependency property.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register("Radius", typeof(double), typeof(SphereUIElement3D), new PropertyMetadata(1.0, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveDoublePropertyValue);


    /// <summary>
    /// SphereUIElement3D constructor
    /// </summary>
    public SphereUIElement3D()
    {
    }


    /// <summary>
    /// Center position of the sphere
    /// </summary>
    public Point3D CenterPosition
    {
        get => (Point3D)GetValue(CenterPositionProperty);
        set => SetValue(CenterPositionProperty, value);
    }

    /// <summary>
    /// Number of segments of the sphere. This defines the roundness of the sphere.
    /// </summary>
    public int Segments
    {
        get => (int)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    /// <summary>
    /// Radius of the sphere.
    /// </summary>
    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    /// <summary>
    /// Creates the sphere mesh and calls SetGeometry
    /// </summary>
    protected override void RefreshGeometry()
    {
        var sphereMesh3D = new SphereMesh3D(CenterPosition, Radius, Segments);
        SetGeometry(sphereMesh3D.Geometry);
    }
}
