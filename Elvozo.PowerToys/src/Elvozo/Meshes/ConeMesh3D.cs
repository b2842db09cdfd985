using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// ConeMesh3D creates a closed cone (or truncated cone) mesh along the Y axis (created as a lathe of two sections).
/// </summary>
public class ConeMesh3D : IMesh3D
{
    /// <summary>
    /// Gets the MeshGeometry3D of the cone.
    /// </summary>
    public MeshGeometry3D Geometry { get; }

    /// <summary>
    /// Initializes a new ConeMesh3D.
    /// </summary>
    /// <param name="bottomCenterPosition">center of the bottom circle</param>
    /// <param name="topRadius">radius at the top (0 for a sharp cone)</param>
    /// <param name="bottomRadius">radius at the bottom</param>
    /// <param name="height">height (along the Y axis)</param>
    /// <param name="segments">number of segments around the cone</param>
    /// <param name="isSmooth">true for smooth normals around the cone; false for flat shaded sides</param>
    public ConeMesh3D(Point3D bottomCenterPosition, double topRadius, double bottomRadius, double height, int segments, bool isSmooth)
    {
        Geometry = CreateGeometry(bottomCenterPosition, topRadius, bottomRadius, height, segments, isSmooth);
    }

    internal static MeshGeometry3D CreateGeometry(Point3D bottomCenterPosition, double topRadius, double bottomRadius, double height, int segments, bool isSmooth)
    {
        var sections = new LatheSection[]
        {
            new LatheSection(0, bottomRadius, isSharpEdge: true),
            new LatheSection(1, topRadius, isSharpEdge: true)
        };

        var latheMesh = new LatheMesh3D(bottomCenterPosition, bottomCenterPosition + new Vector3D(0, height, 0), sections, segments, true, true, true);

        return isSmooth ? latheMesh.Geometry : CreateFlatShadedMesh(latheMesh.Geometry);
    }

    // Each triangle gets its own positions with the triangle normal, so the sides are shaded flat.
    private static MeshGeometry3D CreateFlatShadedMesh(MeshGeometry3D mesh)
    {
        var positions = new Point3DCollection(mesh.TriangleIndices.Count);
        var normals = new Vector3DCollection(mesh.TriangleIndices.Count);
        var textureCoordinates = new PointCollection(mesh.TriangleIndices.Count);
        var triangleIndices = new Int32Collection(mesh.TriangleIndices.Count);

        bool hasTextureCoordinates = mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count == mesh.Positions.Count;

        for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
        {
            var p1 = mesh.Positions[mesh.TriangleIndices[i]];
            var p2 = mesh.Positions[mesh.TriangleIndices[i + 1]];
            var p3 = mesh.Positions[mesh.TriangleIndices[i + 2]];

            var normal = Vector3D.CrossProduct(p2 - p1, p3 - p1);
            if (normal.LengthSquared > 0)
                normal.Normalize();

            for (int j = 0; j < 3; j++)
            {
                triangleIndices.Add(positions.Count);
                positions.Add(mesh.Positions[mesh.TriangleIndices[i + j]]);
                normals.Add(normal);

                if (hasTextureCoordinates)
                    textureCoordinates.Add(mesh.TextureCoordinates[mesh.TriangleIndices[i + j]]);
            }
        }

        return new MeshGeometry3D
        {
            Positions = positions,
            Normals = normals,
            TextureCoordinates = hasTextureCoordinates ? textureCoordinates : null,
            TriangleIndices = triangleIndices
        };
    }
}
