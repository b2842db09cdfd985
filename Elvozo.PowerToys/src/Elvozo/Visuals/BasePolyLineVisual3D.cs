using System.Windows;
using Elvozo.Common.Models;

namespace Elvozo.Visuals;

/// <summary>
/// Base class for 3D models that are displayed as poly lines (via PolyLineVisual3D or PolyLineLinesVisual3D classes).
/// </summary>
public abstract class BasePolyLineVisual3D : BaseMultiLineVisual3D
{
    /// <summary>
    /// Defines the DependencyProperty for the MiterLimit property.
    /// </summary>
    public static readonly DependencyProperty MiterLimitProperty = DependencyProperty.Register(StringResources.Lookup("", 63102),
        typeof(double),
        typeof(BasePolyLineVisual3D),
        new PropertyMetadata(2.0, BaseVisual3D.OnPropertyChanged));

    #region MiterLimit
    /// <summary>
    /// Gets or sets a miter limit.
    /// </summary>
    public double MiterLimit
    {
        get { return (double)GetValue(MiterLimitProperty); }
        set { SetValue(MiterLimitProperty, value); }
    }
    #endregion


    #region Constructors
    /// <summary>
    /// BasePolyLineVisual3D constructor
    /// </summary>
    public BasePolyLineVisual3D() : base(true)
    {
    }

    /// <summary>
    /// BasePolyLineVisual3D constructor
    /// </summary>
    /// <param name="name">visual name</param>
    public BasePolyLineVisual3D(string? name) : base(true, name)
    {
    }
    #endregion
}
