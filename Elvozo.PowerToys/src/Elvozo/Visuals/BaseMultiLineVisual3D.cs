using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;

namespace Elvozo.Visuals;

/// <summary>
/// Base class for 3D models that are displayed as lines (via LinesVisual3D or PolyLineLinesVisual3D classes).
/// This class provides Positions property that holds the positions of the lines.
/// </summary>
public abstract class BaseMultiLineVisual3D : BaseLineVisual3D
{
    /// <summary>
    /// Defines the DependencyProperty for the Positions property.
    /// </summary>
    public static readonly DependencyProperty PositionsProperty = DependencyProperty.Register(StringResources.Lookup("", 61325),
        typeof(Point3DCollection),
        typeof(BaseMultiLineVisual3D),
        new PropertyMetadata(new Point3DCollection(), OnPositionsPropertyChanged));

    private bool _isInSetter;

    /// <summary>
    /// Gets a Positions property.
    /// </summary>
    public Point3DCollection Positions
    {
        get { return (Point3DCollection)GetValue(PositionsProperty); }
    }

    /// <summary>
    /// SetPositions is the only supported way to set the Positions value.
    /// </summary>
    /// <param name="positions">positions</param>
    /// <param name="raisePropertyChangedEvent">
    /// If set to true, then changing the positions is handled as a property change that updates the visual;
    /// when false, the visual is not updated by this call.
    /// </param>
    protected void SetPositions(Point3DCollection positions, bool raisePropertyChangedEvent = false)
    {
        if (!raisePropertyChangedEvent)
            _isInSetter = true;

        SetValue(PositionsProperty, positions);

        _isInSetter = false;
    }


    private static void OnPositionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var visual3D = (BaseMultiLineVisual3D)d;

        if (!visual3D._isInSetter)
        {
            BaseVisual3D.OnPropertyChanged(d, e);
        }
    }

    /// <summary>Gets a value indicating whether the line is a strip.</summary>
    /// <returns>true if the line is a strip; otherwise false.</returns>
    public bool IsLineStrip { get; private set; }

    #region Constructors
    /// <summary>
    /// BaseMultiLineVisual3D constructor
    /// </summary>
    /// <param name="isLineStrip">set to true to draw connected lines - every line uses a point from previous line</param>
    public BaseMultiLineVisual3D(bool isLineStrip)
        : this(isLineStrip, null)
    {
    }

    /// <summary>
    /// BaseMultiLineVisual3D constructor
    /// </summary>
    /// <param name="isLineStrip">set to true to draw connected lines - every line uses a point from previous line</param>
    /// <param name="name">visual name</param>
    public BaseMultiLineVisual3D(bool isLineStrip, string? name) : base(name)
    {
        IsLineStrip = isLineStrip;
    }
    #endregion
}
