using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.UIElements;

public class TrapezoidUIElement3D : BaseModelUIElement3D
{
    /// <summary>
    /// Identifies the BottomCenterPosition dependency property.
    /// </summary>
    public static readonly DependencyProperty BottomCenterPositionProperty =
        DependencyProperty.Register("BottomCenterPosition", typeof(Point3D), typeof(TrapezoidUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the BottomSize dependency property.
    /// </summary>
    public static readonly DependencyProperty BottomSizeProperty =
        DependencyProperty.Register("BottomSize", typeof(Size), typeof(TrapezoidUIElement3D), new PropertyMetadata(new Size(1, 1), BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateSizePropertyValue);

    /// <summary>
    /// Identifies the TopSize dependency property.
    /// </summary>
    public static readonly DependencyProperty TopSizeProperty =
        DependencyProperty.Register("TopSize", typeof(Size), typeof(TrapezoidUIElement3D), new PropertyMetadata(new Size(1, 1), BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateSizePropertyValue);

    /// <summary>
    /// Identifies the Height dependency property.
    /// </summary>
    public static readonly DependencyProperty HeightProperty =
        DependencyProperty.Register("Height", typeof(double), typeof(TrapezoidUIElement3D), new PropertyMetadata(1.0, BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidatePositiveDoublePropertyValue);


    /// <summary>
    /// TrapezoidUIElement3D constructor
    /// </summary>
    public TrapezoidUIElement3D()
    {
    }


    /// <summary>
    /// Center position of the Trapezoid bottom
    /// </summary>
    public Point3D BottomCenterPosition
    {
        get => (Point3D)GetValue(BottomCenterPositionProperty);
        set => SetValue(BottomCenterPositionProperty, value);
    }

    /// <summary>
    /// Size of the Trapezoid at the bottom
    /// </summary>
    public Size BottomSize
    {
        get => (Size)GetValue(BottomSizeProperty);
        set => SetValue(BottomSizeProperty, value);
    }

    /// <summary>
    /// Size of the Trapezoid at the top
    /// </summary>
    public Size TopSize
    {
        get => (Size)GetValue(TopSizeProperty);
        set => SetValue(TopSizeProperty, value);
    }

    /// <summary>
    /// Height of the Trapezoid
    /// </summary>
    public double Height
    {
        get => (double)GetValue(HeightProperty);
        set => SetValue(HeightProperty, value);
    }


    /// <summary>
    /// Creates the trapezoid mesh and calls SetGeometry
    /// </summary>
    protected override void RefreshGeometry()
    {
        Point3D bottomCenter = BottomCenterPosition;
        Point3D topCenter = new Point3D(bottomCenter.X, bottomCenter.Y + Height, bottomCenter.Z);

        var trapezoid3D = new TrapezoidMesh3D(bottomCenter, BottomSize, topCenter, TopSize);
        
        SetGeometry(trapezoid3D.Geometry);
    }
}
