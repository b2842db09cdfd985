using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Manipulation3DEventArgs is used for the 3D manipulation events; it wraps the WPF manipulation event data.
/// </summary>
/// <typeparam name="T">WPF manipulation event args type</typeparam>
public class Manipulation3DEventArgs<T> : Base3DEventArgs where T : InputEventArgs
{
    /// <summary>
    /// Gets the WPF manipulation event data.
    /// </summary>
    public T ManipulationData { get; private set; }

    /// <summary>
    /// Gets the manipulation origin relative to the events source element.
    /// </summary>
    public Point CurrentPosition { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Manipulation3DEventArgs{T}"/> class.
    /// </summary>
    public Manipulation3DEventArgs(T manipulationData, Point currentPosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
        : base(hitEventSource3D, rayHitResult)
    {
        ManipulationData = manipulationData;
        CurrentPosition = currentPosition;
    }
}
