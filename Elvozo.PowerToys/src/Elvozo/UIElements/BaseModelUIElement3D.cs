using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Elvozo.UIElements;

/// <summary>
/// BaseModelUIElement3D is the base class for the UIElement3D objects that show one MeshGeometry3D (created in RefreshGeometry) with Material and BackMaterial.
/// </summary>
public abstract class BaseModelUIElement3D : BaseUIElement3D
{
    public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register("Material", typeof(Material), typeof(BaseModelUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));

    public static readonly DependencyProperty BackMaterialProperty = DependencyProperty.Register("BackMaterial", typeof(Material), typeof(BaseModelUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));

    /// <summary>
    /// Gets or sets the front material.
    /// </summary>
    [TypeConverter(typeof(Elvozo.Common.MaterialTypeConverter))]
    public Material Material
    {
        get { return (Material)GetValue(MaterialProperty); }
        set { SetValue(MaterialProperty, value); }
    }

    /// <summary>
    /// Gets or sets the back material.
    /// </summary>
    [TypeConverter(typeof(Elvozo.Common.MaterialTypeConverter))]
    public Material BackMaterial
    {
        get { return (Material)GetValue(BackMaterialProperty); }
        set { SetValue(BackMaterialProperty, value); }
    }

    /// <summary>
    /// Gets the MeshGeometry3D that was set by the last RefreshGeometry call.
    /// </summary>
    public MeshGeometry3D Geometry { get; private set; }

    private static void OnMaterialPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BaseModelUIElement3D)d).RefreshMaterial();
    }

    /// <summary>
    /// Creates the MeshGeometry3D and sets it with SetGeometry.
    /// </summary>
    protected abstract void RefreshGeometry();

    /// <summary>
    /// Sets the geometry of the GeometryModel3D.
    /// </summary>
    protected void SetGeometry(MeshGeometry3D geometry)
    {
        Geometry = geometry;

        var geometryModel3D = this.Model as GeometryModel3D;
        if (geometryModel3D == null)
        {
            geometryModel3D = new GeometryModel3D();
            this.Model = geometryModel3D;
        }

        geometryModel3D.Geometry = geometry;
        RefreshMaterial();
    }

    private void RefreshMaterial()
    {
        var geometryModel3D = this.Model as GeometryModel3D;
        if (geometryModel3D == null)
            return;

        geometryModel3D.Material = Material;
        geometryModel3D.BackMaterial = BackMaterial;
    }

    /// <summary>
    /// Recreates the geometry (WPF calls this after InvalidateModel).
    /// </summary>
    protected override void OnUpdateModel()
    {
        RefreshGeometry();
    }
}
