using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// CircleMesh3D creates a flat circle (disc) mesh with the specified normal; upDirection defines where the first segment starts.
/// </summary>
public class CircleMesh3D : IMesh3D
{
    /// <summary>
    /// Gets the MeshGeometry3D of the circle.
    /// </summary>
    public MeshGeometry3D Geometry { get; }

    /// <summary>
    /// Initializes a new CircleMesh3D.
    /// </summary>
    public CircleMesh3D(Point3D centerPosition, Vector3D normal, Vector3D upDirection, double radius, int segments)
    {
        normal.Normalize();

        // up direction projected to the circle plane
        var yDirection = upDirection - Vector3D.DotProduct(upDirection, normal) * normal;
        if (yDirection.LengthSquared < 1e-12)
            Elvozo.Utilities.MathUtils.GetPerpendicularVectors(normal, out yDirection, out _);

        yDirection.Normalize();
        var xDirection = Vector3D.CrossProduct(yDirection, normal);

        var positions = new Point3DCollection(segments + 1);
        var normals = new Vector3DCollection(segments + 1);
        var textureCoordinates = new PointCollection(segments + 1);
        var triangleIndices = new Int32Collection(segments * 3);

        positions.Add(centerPosition);
        normals.Add(normal);
        textureCoordinates.Add(new Point(0.5, 0.5));

        for (int i = 0; i < segments; i++)
        {
            double angle = 2 * Math.PI * i / segments;
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);

            positions.Add(centerPosition + radius * (sin * xDirection + cos * yDirection));
            normals.Add(normal);
            textureCoordinates.Add(new Point(0.5 + sin * 0.5, 0.5 - cos * 0.5));
        }

        // triangles are counter-clockwise when looking against the normal
        for (int i = 0; i < segments; i++)
        {
            triangleIndices.Add(0);
            triangleIndices.Add(1 + (i + 1) % segments);
            triangleIndices.Add(1 + i);
        }

        Geometry = new MeshGeometry3D
        {
            Positions = positions,
            Normals = normals,
            TextureCoordinates = textureCoordinates,
            TriangleIndices = triangleIndices
        };
    }
}
