using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Mouse3DEventArgs is used for the 3D mouse events (MouseEnter, MouseLeave, MouseMove, BeginMouseDrag, EndMouseDrag).
/// </summary>
public class Mouse3DEventArgs : Base3DEventArgs
{
    /// <summary>
    /// Gets the WPF mouse event data (null when the event was raised without mouse input, e.g. from UpdateHitObjects).
    /// </summary>
    public MouseEventArgs MouseData { get; private set; }

    /// <summary>
    /// Gets the mouse position relative to the events source element.
    /// </summary>
    public Point CurrentMousePosition { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Mouse3DEventArgs"/> class.
    /// </summary>
    public Mouse3DEventArgs(MouseEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
        : base(hitEventSource3D, rayHitResult)
    {
        MouseData = mouseData;
        CurrentMousePosition = currentMousePosition;
    }
}
