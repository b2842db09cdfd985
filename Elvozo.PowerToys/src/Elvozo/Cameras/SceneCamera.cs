/*
 * Keeps the target box of the camera equal to the bounds of all content in its target Viewport3D.
 * The flag _isTargetRect3DNotSet starts true and is set again by ForceRefresh. While the flag is
 * true, UpdateCamera measures the scene before the base update runs; CheckTargetRect3D measures it
 * every time. New bounds are stored, and isTargetRectDirty is set, only when they differ from the
 * current box.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using Model3D = System.Windows.Media.Media3D.Model3D;
using Model3DGroup = System.Windows.Media.Media3D.Model3DGroup;

namespace Elvozo.Cameras;

public class SceneCamera : BaseTargetRect3DCamera
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isTargetRect3DNotSet;

    public SceneCamera()
    {
        _isTargetRect3DNotSet = true;
    }

    internal override string GetInfoImageName() => "";

    protected override void UpdateCamera(ProjectionCamera? cameraToUpdate)
    {
        if (cameraToUpdate == null || cameraToUpdate.IsFrozen || !IsEnabled)
            return;

        BeginCameraUpdate();

        // Bounds are measured once per refresh here, not on every update.
        if (_isTargetRect3DNotSet)
            CheckBoundsFromTargetViewport();

        base.UpdateCamera(cameraToUpdate);

        EndCameraUpdate();
    }


    protected override void ForceRefresh()
    {
        _isTargetRect3DNotSet = true;
        base.ForceRefresh();
    }

    protected override void CheckTargetRect3D()
    {
        CheckBoundsFromTargetViewport();

        base.CheckTargetRect3D();
    }

    // Returns true when the group or any of its child groups contains a GeometryModel3D
    private bool FindObjectsRecursively(Model3DGroup group)
    {
        bool hasChildren = false;
        foreach (var model3D in group.Children)
        {
            if (model3D is GeometryModel3D)
            {
                hasChildren = true;
                break;
            }

            if (model3D is Model3DGroup model3DGroup)
            {
                hasChildren = FindObjectsRecursively(model3DGroup);

                if (hasChildren)
                    break;
            }
        }

        return hasChildren;
    }


    private void CheckBoundsFromTargetViewport()
    {
        var tagetViewport3D = this.TargetViewport3D;
        // Without a viewport the flag stays true, so a later update tries again.
        if (tagetViewport3D == null)
            return;

        var sceneBounds = GetViewportBounds(tagetViewport3D);
        if (GetTargetRect3D() != sceneBounds)
        {
            SetTargetRect3D(sceneBounds);
            isTargetRectDirty = true;
        }

        _isTargetRect3DNotSet = false;
    }

    internal static Rect3D GetViewportBounds(Viewport3D? viewport3D)
    {
        if (viewport3D == null)
            return Rect3D.Empty;

        // Takes bounds from all viewport children with no extra transform. Each child is measured
        // in full, not only by its bounds (checkOnlyBounds is false).
        var sceneBounds = Elvozo.Utilities.ModelUtils.GetBounds(viewport3D.Children, transform: null, checkOnlyBounds: false);

        return sceneBounds;
    }
}
