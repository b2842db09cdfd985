using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// CylinderMesh3D creates a closed cylinder mesh along the Y axis.
/// </summary>
public class CylinderMesh3D : IMesh3D
{
    /// <summary>
    /// Gets the MeshGeometry3D of the cylinder.
    /// </summary>
    public MeshGeometry3D Geometry { get; }

    /// <summary>
    /// Initializes a new CylinderMesh3D.
    /// </summary>
    /// <param name="bottomCenterPosition">center of the bottom circle</param>
    /// <param name="radius">radius</param>
    /// <param name="height">height (along the Y axis)</param>
    /// <param name="segments">number of segments around the cylinder</param>
    /// <param name="isSmooth">true for smooth normals around the cylinder; false for flat shaded sides</param>
    public CylinderMesh3D(Point3D bottomCenterPosition, double radius, double height, int segments, bool isSmooth)
    {
        Geometry = ConeMesh3D.CreateGeometry(bottomCenterPosition, radius, radius, height, segments, isSmooth);
    }
}
