using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// The class defines BaseEventSource3D that is defined by a Visual3D object
/// </summary>
public class VisualEventSource3D : BaseEventSource3D
{
    private Visual3D? _targetVisual3D;
    private string? _targeVisualName;

    /// <summary>
    /// Gets or sets the target Visual3D.
    /// </summary>
    public Visual3D? TargetVisual3D
    {
        get => _targetVisual3D;
        set => _targetVisual3D = value;
    }

    /// <summary>
    /// TargeVisualName can be initialized with a Visual3D name defined in XAML.
    /// Changing the TargetVisual3D property after this will override the value set in this property.
    /// </summary>
    public string? TargeVisualName
    {
        get => _targeVisualName;
        set => _targeVisualName = value;
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="VisualEventSource3D"/> class.
    /// </summary>
    public VisualEventSource3D()
    {
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="VisualEventSource3D"/> class.
    /// </summary>
    /// <param name="targetVisual3D">The Visual3D</param>
    public VisualEventSource3D(Visual3D targetVisual3D)
    {
        TargetVisual3D = targetVisual3D;
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="VisualEventSource3D"/> class.
    /// </summary>
    /// <param name="visualName">Name of the Visual3D</param>
    public VisualEventSource3D(string visualName)
    {
        TargeVisualName = visualName;
    }


    /// <summary>
    /// IsMyVisual method return True if this event source defines a specified hitVisual
    /// </summary>
    /// <param name="hitVisual">Possible 3D object</param>
    /// <returns></returns>
    public override bool IsMyVisual(Visual3D hitVisual)
    {
        if (_targetVisual3D != null && ReferenceEquals(_targetVisual3D, hitVisual))
            return true;

        if (_targetVisual3D == null && !string.IsNullOrEmpty(_targeVisualName) && EventManager != null)
            _targetVisual3D = EventManager.FindName(_targeVisualName) as Visual3D;

        if (_targetVisual3D is null)
            return false;

        return ContainsVisual3D(_targetVisual3D, hitVisual);
    }
}
