using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// MeshUtils holds the MeshGeometry3D helpers: polygon indices, normals, combining meshes and texture coordinates.
/// Polygon indices list the position indices of each polygon and close it by repeating its first index (for example 0, 1, 2, 3, 0 for a quad).
/// </summary>
public static class MeshUtils
{
    /// <summary>
    /// Gets or sets whether the meshes create polygon indices when their CreatePolygonIndices is not set.
    /// </summary>
    public static bool CreatePolygonIndicesByDefault = true;

    /// <summary>
    /// Attached property that holds the polygon indices of a MeshGeometry3D.
    /// </summary>
    public static readonly DependencyProperty PolygonIndicesProperty =
        DependencyProperty.RegisterAttached("PolygonIndices", typeof(Int32Collection), typeof(MeshUtils), new PropertyMetadata(null));

    /// <summary>
    /// Returns the positions of the polygon edges (two positions for each edge) of the mesh, transformed by the mesh's
    /// parent transform; when the mesh has no polygon indices, the triangle edges are used.
    /// </summary>
    public static Point3DCollection GetPolygonPositions(MeshGeometry3D meshGeometry3D, Transform3D parentTransform)
    {
        if (meshGeometry3D == null || meshGeometry3D.Positions == null)
            return null;

        var positions = meshGeometry3D.Positions;
        var edgePositions = new Point3DCollection();

        var polygonIndices = meshGeometry3D.GetValue(PolygonIndicesProperty) as Int32Collection;
        if (polygonIndices != null && polygonIndices.Count > 0)
        {
            int polygonStartIndex = -1;
            for (int i = 0; i < polygonIndices.Count; i++)
            {
                int index = polygonIndices[i];

                if (polygonStartIndex == -1)
                {
                    polygonStartIndex = index;
                    continue;
                }

                edgePositions.Add(positions[polygonIndices[i - 1]]);
                edgePositions.Add(positions[index]);

                if (index == polygonStartIndex) // polygon is closed
                    polygonStartIndex = -1;
            }
        }
        else
        {
            AddTriangleEdgePositions(meshGeometry3D, null, edgePositions, null);
        }

        if (parentTransform != null && !parentTransform.Value.IsIdentity)
        {
            var matrix = parentTransform.Value;
            for (int i = 0; i < edgePositions.Count; i++)
                edgePositions[i] = matrix.Transform(edgePositions[i]);
        }

        return edgePositions;
    }

    /// <summary>
    /// Returns the polygon edge positions of all the meshes in the model (with their transformations).
    /// </summary>
    public static Point3DCollection GetPolygonPositions(Model3D model3D, Transform3D parentTransform)
    {
        if (model3D == null)
            return null;

        var allPositions = new Point3DCollection();

        ModelIterator.IterateGeometryModel3DObjects(model3D, parentTransform, (geometryModel3D, transform) =>
        {
            var meshPositions = GetPolygonPositions(geometryModel3D.Geometry as MeshGeometry3D, ModelUtils.CombineTransform(transform, geometryModel3D.Transform));
            if (meshPositions == null)
                return;

            foreach (var position in meshPositions)
                allPositions.Add(position);
        });

        return allPositions;
    }

    /// <summary>
    /// Polygon edge positions (in pairs) of the meshes that have the same line color.
    /// </summary>
    public sealed class WireframeInfo
    {
        public Color Color;
        public Point3DCollection Positions;
    }

    /// <summary>
    /// Returns the polygon edge positions of the meshes in the model grouped by the diffuse color of their material (defaultColor when the color cannot be read).
    /// </summary>
    public static List<WireframeInfo> GetPolygonPositionsPerMaterial(Model3D model3D, Color defaultColor, Transform3D parentTransform)
    {
        if (model3D == null)
            return null;

        var wireframeInfos = new List<WireframeInfo>();

        ModelIterator.IterateGeometryModel3DObjects(model3D, parentTransform, (geometryModel3D, transform) =>
        {
            var meshPositions = GetPolygonPositions(geometryModel3D.Geometry as MeshGeometry3D, ModelUtils.CombineTransform(transform, geometryModel3D.Transform));
            if (meshPositions == null || meshPositions.Count == 0)
                return;

            var color = ModelUtils.GetMaterialDiffuseColor(geometryModel3D.Material, defaultColor);

            var wireframeInfo = wireframeInfos.Find(info => info.Color == color);
            if (wireframeInfo == null)
            {
                wireframeInfo = new WireframeInfo { Color = color, Positions = new Point3DCollection() };
                wireframeInfos.Add(wireframeInfo);
            }

            foreach (var position in meshPositions)
                wireframeInfo.Positions.Add(position);
        });

        return wireframeInfos;
    }

    /// <summary>
    /// Adds the positions of the triangle edges (in pairs) of the mesh transformed by the transform; when addedEdges is set, edges that were already added are skipped.
    /// </summary>
    internal static void AddTriangleEdgePositions(MeshGeometry3D meshGeometry3D, Transform3D transform, Point3DCollection edgePositions, HashSet<(Point3D, Point3D)> addedEdges)
    {
        var positions = meshGeometry3D.Positions;
        var triangleIndices = meshGeometry3D.TriangleIndices;
        bool hasTriangleIndices = triangleIndices != null && triangleIndices.Count > 0;
        int trianglePointsCount = hasTriangleIndices ? triangleIndices.Count : positions.Count;

        var matrix = transform?.Value ?? Matrix3D.Identity;

        for (int i = 0; i + 2 < trianglePointsCount; i += 3)
        {
            var p1 = matrix.Transform(positions[hasTriangleIndices ? triangleIndices[i] : i]);
            var p2 = matrix.Transform(positions[hasTriangleIndices ? triangleIndices[i + 1] : i + 1]);
            var p3 = matrix.Transform(positions[hasTriangleIndices ? triangleIndices[i + 2] : i + 2]);

            AddEdge(edgePositions, p1, p2, addedEdges);
            AddEdge(edgePositions, p2, p3, addedEdges);
            AddEdge(edgePositions, p3, p1, addedEdges);
        }
    }

    private static void AddEdge(Point3DCollection edgePositions, Point3D p1, Point3D p2, HashSet<(Point3D, Point3D)> addedEdges)
    {
        // the same edge is found from both of its triangles (in the opposite direction)
        if (addedEdges != null && !addedEdges.Add(ComparePositions(p1, p2) <= 0 ? (p1, p2) : (p2, p1)))
            return;

        edgePositions.Add(p1);
        edgePositions.Add(p2);
    }

    private static int ComparePositions(Point3D p1, Point3D p2)
    {
        int result = p1.X.CompareTo(p2.X);
        if (result == 0)
            result = p1.Y.CompareTo(p2.Y);
        if (result == 0)
            result = p1.Z.CompareTo(p2.Z);

        return result;
    }

    /// <summary>
    /// Calculates the normals of the mesh (the normal of each position is the normalized sum of the normals of its triangles).
    /// </summary>
    public static Vector3DCollection CalculateNormals(MeshGeometry3D meshGeometry3D)
    {
        var positions = meshGeometry3D.Positions;
        var triangleIndices = meshGeometry3D.TriangleIndices;

        var normals = new Vector3D[positions.Count];

        bool hasTriangleIndices = triangleIndices != null && triangleIndices.Count > 0;
        int trianglePointsCount = hasTriangleIndices ? triangleIndices.Count : positions.Count;
        for (int i = 0; i + 2 < trianglePointsCount; i += 3)
        {
            int index1 = hasTriangleIndices ? triangleIndices[i] : i;
            int index2 = hasTriangleIndices ? triangleIndices[i + 1] : i + 1;
            int index3 = hasTriangleIndices ? triangleIndices[i + 2] : i + 2;

            var triangleNormal = Vector3D.CrossProduct(positions[index2] - positions[index1], positions[index3] - positions[index1]);

            normals[index1] += triangleNormal;
            normals[index2] += triangleNormal;
            normals[index3] += triangleNormal;
        }

        var normalsCollection = new Vector3DCollection(normals.Length);
        foreach (var normal in normals)
        {
            var normalizedNormal = normal;
            if (normalizedNormal.LengthSquared > 0)
                normalizedNormal.Normalize();

            normalsCollection.Add(normalizedNormal);
        }

        return normalsCollection;
    }

    /// <summary>
    /// Reverses the orientation of the triangles and the normals of the mesh so that they face the opposite direction.
    /// </summary>
    public static void FlipNormals(MeshGeometry3D meshGeometry3D)
    {
        var triangleIndices = meshGeometry3D.TriangleIndices;
        if (triangleIndices != null && triangleIndices.Count > 0)
        {
            var flippedIndices = new Int32Collection(triangleIndices.Count);
            for (int i = 0; i + 2 < triangleIndices.Count; i += 3)
            {
                flippedIndices.Add(triangleIndices[i]);
                flippedIndices.Add(triangleIndices[i + 2]);
                flippedIndices.Add(triangleIndices[i + 1]);
            }

            meshGeometry3D.TriangleIndices = flippedIndices;
        }

        var normals = meshGeometry3D.Normals;
        if (normals != null && normals.Count > 0)
        {
            var flippedNormals = new Vector3DCollection(normals.Count);
            foreach (var normal in normals)
                flippedNormals.Add(-normal);

            meshGeometry3D.Normals = flippedNormals;
        }
    }

    /// <summary>
    /// Returns a new mesh that contains the positions, normals, texture coordinates and triangles of both meshes.
    /// </summary>
    public static MeshGeometry3D CombineMeshes(MeshGeometry3D mesh1, MeshGeometry3D mesh2)
    {
        var combinedMesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection(),
            Normals = new Vector3DCollection(),
            TextureCoordinates = new PointCollection(),
            TriangleIndices = new Int32Collection()
        };

        AppendMesh(combinedMesh, mesh1, null);
        AppendMesh(combinedMesh, mesh2, null);

        return combinedMesh;
    }

    /// <summary>
    /// Returns one mesh with all the meshes of the model (their positions and normals are transformed by the model transformations).
    /// </summary>
    public static MeshGeometry3D CombineAllMeshes(Model3D model3D)
    {
        var combinedMesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection(),
            Normals = new Vector3DCollection(),
            TextureCoordinates = new PointCollection(),
            TriangleIndices = new Int32Collection()
        };

        ModelIterator.IterateGeometryModel3DObjects(model3D, null, (geometryModel3D, transform) =>
            AppendMesh(combinedMesh, geometryModel3D.Geometry as MeshGeometry3D, ModelUtils.CombineTransform(transform, geometryModel3D.Transform)));

        return combinedMesh;
    }

    private static void AppendMesh(MeshGeometry3D targetMesh, MeshGeometry3D mesh, Transform3D transform)
    {
        if (mesh == null || mesh.Positions == null)
            return;

        int startIndex = targetMesh.Positions.Count;
        var matrix = transform?.Value ?? Matrix3D.Identity;

        foreach (var position in mesh.Positions)
            targetMesh.Positions.Add(matrix.Transform(position));

        // normals and texture coordinates are kept only when each mesh has them for all positions
        if (mesh.Normals != null && mesh.Normals.Count == mesh.Positions.Count && targetMesh.Normals.Count == startIndex)
        {
            foreach (var normal in mesh.Normals)
                targetMesh.Normals.Add(matrix.Transform(normal));
        }

        if (mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count == mesh.Positions.Count && targetMesh.TextureCoordinates.Count == startIndex)
        {
            foreach (var textureCoordinate in mesh.TextureCoordinates)
                targetMesh.TextureCoordinates.Add(textureCoordinate);
        }

        if (mesh.TriangleIndices != null && mesh.TriangleIndices.Count > 0)
        {
            foreach (var index in mesh.TriangleIndices)
                targetMesh.TriangleIndices.Add(startIndex + index);
        }
        else
        {
            for (int i = 0; i < mesh.Positions.Count; i++)
                targetMesh.TriangleIndices.Add(startIndex + i);
        }
    }

    /// <summary>
    /// Generates texture coordinates that wrap the texture around the extruded mesh: U goes around the extrude axis (by angle) and V along it.
    /// </summary>
    public static PointCollection GenerateCylindricalTextureCoordinates(MeshGeometry3D mesh, Vector3D extrudeVector, Vector3D normalVector)
    {
        var positions = mesh.Positions;
        var textureCoordinates = new PointCollection(positions.Count);
        if (positions.Count == 0)
            return textureCoordinates;

        var axis = extrudeVector;
        double extrudeLength = axis.Length;
        if (extrudeLength > 0)
            axis /= extrudeLength;

        var xDirection = normalVector - Vector3D.DotProduct(normalVector, axis) * axis;
        if (xDirection.LengthSquared < 1e-12)
            MathUtils.GetPerpendicularVectors(axis, out xDirection, out _);

        xDirection.Normalize();
        var yDirection = Vector3D.CrossProduct(axis, xDirection);

        var center = new Point3D();
        foreach (var position in positions)
            center += (Vector3D)position;

        center = new Point3D(center.X / positions.Count, center.Y / positions.Count, center.Z / positions.Count);

        double minHeight = double.MaxValue;
        foreach (var position in positions)
            minHeight = Math.Min(minHeight, Vector3D.DotProduct(position - center, axis));

        foreach (var position in positions)
        {
            var toPosition = position - center;
            double angle = Math.Atan2(Vector3D.DotProduct(toPosition, yDirection), Vector3D.DotProduct(toPosition, xDirection));

            double u = (angle + Math.PI) / (2 * Math.PI);
            double v = extrudeLength > 0 ? (Vector3D.DotProduct(toPosition, axis) - minHeight) / extrudeLength : 0;

            textureCoordinates.Add(new Point(u, 1 - v));
        }

        return textureCoordinates;
    }
}
