using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Base class of the 3D event args: the hit event source and the WPF hit test result.
/// </summary>
public abstract class Base3DEventArgs : EventArgs
{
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

    protected Base3DEventArgs(BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
    {
        HitEventSource3D = hitEventSource3D;
        RayHitResult = rayHitResult;
    }
}
