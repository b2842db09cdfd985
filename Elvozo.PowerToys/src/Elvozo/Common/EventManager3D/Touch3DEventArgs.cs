using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Touch3DEventArgs is used for the 3D touch events.
/// </summary>
public class Touch3DEventArgs : Base3DEventArgs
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
    /// Initializes a new instance of the <see cref="Touch3DEventArgs"/> class.
    /// </summary>
    public Touch3DEventArgs(TouchEventArgs touchData, Point currentTouchPosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
        : base(hitEventSource3D, rayHitResult)
    {
        TouchData = touchData;
        CurrentTouchPosition = currentTouchPosition;
    }
}
