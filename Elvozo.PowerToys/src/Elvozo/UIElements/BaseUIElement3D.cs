using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;

namespace Elvozo.UIElements;

/// <summary>
/// BaseUIElement3D is the base class for the UIElement3D objects; a change of a property registered with OnPropertyChanged invalidates the model, and WPF then calls OnUpdateModel.
/// </summary>
public abstract class BaseUIElement3D : UIElement3D
{
    /// <summary>
    /// Gets or sets the Model3D of this UIElement3D.
    /// </summary>
    public Model3D Model
    {
        get { return this.Visual3DModel; }
        set { this.Visual3DModel = value; }
    }

    /// <summary>
    /// Constructor; the model is created from the default property values.
    /// </summary>
    protected BaseUIElement3D()
    {
        InvalidateModel();
    }

    /// <summary>
    /// Called when a property that affects the model is changed.
    /// </summary>
    protected internal static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        ((BaseUIElement3D)obj).InvalidateModel();
    }

    protected internal static bool ValidateDoublePropertyValue(object value)
    {
        return NumberValidator.IsValidDouble((double)value);
    }

    protected internal static bool ValidatePositiveDoublePropertyValue(object value)
    {
        return NumberValidator.IsValidDouble((double)value) && (double)value > 0;
    }

    protected internal static bool ValidatePositiveIntPropertyValue(object value)
    {
        return (int)value > 0;
    }

    protected internal static bool ValidateSize3DPropertyValue(object value)
    {
        return NumberValidator.IsValidSize3D((Size3D)value);
    }

    protected internal static bool ValidateSizePropertyValue(object value)
    {
        return NumberValidator.IsValidSize((Size)value);
    }
}
