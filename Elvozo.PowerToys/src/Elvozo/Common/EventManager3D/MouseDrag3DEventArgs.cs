using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// MouseDrag3DEventArgs is used for the 3D MouseDrag event (raised between BeginMouseDrag and EndMouseDrag).
/// </summary>
public class MouseDrag3DEventArgs : Mouse3DEventArgs
{
    /// <summary>
    /// Gets the mouse position where the drag started.
    /// </summary>
    public Point StartMousePosition { get; private set; }

    /// <summary>
    /// Gets the hit position on the drag surface (null when no drag surface is set or it is not hit).
    /// </summary>
    public Point3D? CurrentSurfaceHitPoint { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="MouseDrag3DEventArgs"/> class.
    /// </summary>
    public MouseDrag3DEventArgs(MouseEventArgs mouseData, Point startMousePosition, Point currentMousePosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult, Point3D? currentSurfaceHitPoint)
        : base(mouseData, currentMousePosition, hitEventSource3D, rayHitResult)
    {
        StartMousePosition = startMousePosition;
        CurrentSurfaceHitPoint = currentSurfaceHitPoint;
    }
}
