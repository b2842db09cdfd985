using System.Windows.Media.Media3D;

namespace Elvozo.Cameras;

/// <summary>
/// Camera that ensures that there is a target 3D rectangle ("bounding box") visible.
/// </summary>
public class TargetRect3DCamera : BaseTargetRect3DCamera
{
    /// <summary>
    /// Constructor
    /// </summary>
    public TargetRect3DCamera()
    {
        isTargetRectDirty = true;
    }

    internal override string GetInfoImageName()
    {
        return nameof(TargetRect3D);
    }

    /// <summary>
    /// TargetRect3D represent the 3D bounds that must be visible when rendered with the current camera.
    /// </summary>
    public Rect3D TargetRect3D
    {
        get { return GetTargetRect3D(); }
        set { SetTargetRect3D(value); }
    }
}
