using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;
using Elvozo.Visuals;

/// <summary>
/// MeshBooleanOperations does boolean operations on meshes with CsgSolid (constructive solid geometry on BSP trees).
/// </summary>
internal static class MeshBooleanOperations
{
    /// <summary>
    /// Subtracts the mesh (transformed by meshTransform when set) from the geometry of the visual; the visual's GeometryModel3D gets the resulting mesh.
    /// </summary>
    /// <param name="visual3D">visual with the GeometryModel3D content</param>
    /// <param name="meshGeometry3D">mesh to subtract</param>
    /// <param name="meshTransform">transform of the subtracted mesh (null when none)</param>
    /// <param name="addOtherPolygons">when true the surface of the subtracted mesh inside the visual's mesh closes the cut</param>
    /// <param name="calculateNormals">when true the normals of the resulting mesh are calculated</param>
    public static void Subtract(BaseModelVisual3D visual3D, MeshGeometry3D meshGeometry3D, Transform3D meshTransform, bool addOtherPolygons, bool calculateNormals)
    {
        var geometryModel3D = visual3D?.GetContent() as GeometryModel3D;
        var originalMesh = geometryModel3D?.Geometry as MeshGeometry3D;
        if (originalMesh == null || meshGeometry3D == null)
            return;

        var resultSolid = ToCsgSolid(originalMesh, null).Subtract(ToCsgSolid(meshGeometry3D, meshTransform), addOtherPolygons);

        geometryModel3D.Geometry = ToMeshGeometry3D(resultSolid, calculateNormals);
    }

    private static CsgSolid ToCsgSolid(MeshGeometry3D mesh, Transform3D transform)
    {
        var matrix = transform?.Value ?? Matrix3D.Identity;
        var positions = mesh.Positions;
        var triangleIndices = mesh.TriangleIndices;

        var polygons = new List<CsgSolid.Polygon>();

        int count = (triangleIndices != null && triangleIndices.Count > 0) ? triangleIndices.Count : positions.Count;
        for (int i = 0; i + 2 < count; i += 3)
        {
            var trianglePositions = new List<Point3D>(3);
            for (int j = 0; j < 3; j++)
            {
                int index = (triangleIndices != null && triangleIndices.Count > 0) ? triangleIndices[i + j] : i + j;
                trianglePositions.Add(matrix.Transform(positions[index]));
            }

            var polygon = new CsgSolid.Polygon(trianglePositions);
            if (polygon.hasPlane) // degenerated triangles have no plane
                polygons.Add(polygon);
        }

        return new CsgSolid(polygons);
    }

    private static MeshGeometry3D ToMeshGeometry3D(CsgSolid solid, bool calculateNormals)
    {
        var mesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection(),
            TriangleIndices = new System.Windows.Media.Int32Collection()
        };

        foreach (var polygon in solid.Polygons)
        {
            var vertices = polygon.vertices;
            int startIndex = mesh.Positions.Count;

            foreach (var vertex in vertices)
                mesh.Positions.Add(vertex);

            // convex polygons are triangulated as a fan
            for (int i = 1; i + 1 < vertices.Count; i++)
            {
                mesh.TriangleIndices.Add(startIndex);
                mesh.TriangleIndices.Add(startIndex + i);
                mesh.TriangleIndices.Add(startIndex + i + 1);
            }
        }

        if (calculateNormals)
            mesh.Normals = MeshUtils.CalculateNormals(mesh);

        return mesh;
    }
}
