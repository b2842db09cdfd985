using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.UIElements;

/// <summary>
/// PyramidUIElement3D is a WPF UIElement that can be used to add a Pyramid 3D model into WPF 3D scene.
/// </summary>
public class PyramidUIElement3D : BaseModelUIElement3D
{
    /// <summary>
    /// Identifies the BottomCenterPosition dependency property.
    /// </summary>
    public static readonly DependencyProperty BottomCenterPositionProperty =
        DependencyProperty.Register("BottomCenterPosition", typeof(Point3D), typeof(PyramidUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), BaseUIElement3D.OnPropertyChanged));

    /// <summary>
    /// Identifies the Size dependency property.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register("Size", typeof(Size3D), typeof(PyramidUIElement3D), new PropertyMetadata(new Size3D(1, 1, 1), BaseUIElement3D.OnPropertyChanged), BaseUIElement3D.ValidateSize3DPropertyValue);


    /// <summary>
    /// PyramidUIElement3D constructor
    /// </summary>
    public PyramidUIElement3D()
    {
    }


    /// <summary>
    /// Center position of the Pyramid bottom
    /// </summary>
    public Point3D BottomCenterPosition
    {
        get => (Point3D)GetValue(BottomCenterPositionProperty);
        set => SetValue(BottomCenterPositionProperty, value);
    }

    /// <summary>
    /// The Size of the Pyramid
    /// </summary>
    public Size3D Size
    {
        get => (Size3D)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// Creates the pyramid mesh and calls SetGeometry
    /// </summary>
    protected override void RefreshGeometry()
    {
        var pyramidMesh3D = new PyramidMesh3D(BottomCenterPosition, Size);

        SetGeometry(pyramidMesh3D.Geometry);
    }
}
