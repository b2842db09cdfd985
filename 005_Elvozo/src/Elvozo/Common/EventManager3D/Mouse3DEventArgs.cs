using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Mouse3DEventArgs is used for the 3D mouse events (MouseEnter, MouseLeave, MouseMove, BeginMouseDrag, EndMouseDrag).
/// </summary>
public class Mouse3DEventArgs : EventArgs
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
    /// Gets the event source that was hit.
    /// </summary>
    public BaseEventSource3D HitEventSource3D { get; private set; }

    /// <summary>
    /// Gets the WPF ray hit test result (null when nothing was hit).
    /// </summary>
    public RayHitTestResult RayHitResult { get; private set; }

    /// <summary>
    /// Gets the hit Visual3D (null when nothing was hit).
    /// </summary>
    public Visual3D HitObject => RayHitResult?.VisualHit;

    /// <summary>
    /// Gets the hit position in 3D space (null when nothing was hit).
    /// </summary>
    public Point3D? HitPosition => RayHitResult == null ? (Point3D?)null : RayHitResult.PointHit;

    /// <summary>
    /// Initializes a new instance of the <see cref="Mouse3DEventArgs"/> class.
    /// </summary>
    public Mouse3DEventArgs(MouseEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
    {
        MouseData = mouseData;
        CurrentMousePosition = currentMousePosition;
        HitEventSource3D = hitEventSource3D;
        RayHitResult = rayHitResult;
    }
}
