using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Touch3DEventArgs is used for the 3D touch events.
/// </summary>
public class Touch3DEventArgs : EventArgs
{
    /// <summary>
    /// Gets the WPF touch event data.
    /// </summary>
    public TouchEventArgs TouchData { get; private set; }

    /// <summary>
    /// Gets the touch position relative to the events source element.
    /// </summary>
    public Point CurrentTouchPosition { get; private set; }

    /// <summary>
    /// Gets the event source that was hit.
    /// </summary>
    public BaseEventSource3D HitEventSource3D { get; private set; }

    /// <summary>
    /// Gets the WPF ray hit test result (null when nothing was hit).
    /// </summary>
    public RayHitTestResult RayHitResult { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Touch3DEventArgs"/> class.
    /// </summary>
    public Touch3DEventArgs(TouchEventArgs touchData, Point currentTouchPosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
    {
        TouchData = touchData;
        CurrentTouchPosition = currentTouchPosition;
        HitEventSource3D = hitEventSource3D;
        RayHitResult = rayHitResult;
    }
}
