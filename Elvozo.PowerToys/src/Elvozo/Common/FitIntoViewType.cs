namespace Elvozo.Common;

/// <summary>
/// Defines whether FitIntoView method inspects the MeshGeometry3D.Positions collection that a visual defines
/// or just uses the Visual3D.Bounds to obtain the "dimensions" of visuals that will be fitting into the view.
/// </summary>
public enum FitIntoViewType
{
    /// <summary>
    /// FitIntoView will use the bounds of the visuals to find the distance
    /// that needs to be set to camera's Distance so that all object in the scene will be visible in the camera's view.
    /// This is faster than CheckAllPositions but can give a less accurate result.
    /// </summary>
    CheckBounds,

    /// <summary>
    /// FitIntoView will go over all positions in MeshGeometry3D.Positions collection and find the smallest distance
    /// that needs to be set to camera's Distance so that all object in the scene will be visible in the camera's view.
    /// This version of CalculateFirstTime gives better result than CheckBounds but it can be slow with large number of positions.
    /// </summary>
    CheckAllPositions
}
