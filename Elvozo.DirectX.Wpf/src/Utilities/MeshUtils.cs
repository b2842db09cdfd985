/*
 * Helpers that turn WPF mesh data into SharpDX PositionNormalTexture vertex arrays and then work
 * on those arrays. VertexUtils copies positions, normals and texture coordinates into a
 * caller-supplied vertex array. MeshGeometry3DUtils produces int index arrays whose entries are
 * all valid vertex indices. MeshUtils then builds per-vertex normals from those indices or
 * intersects a ray with one triangle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SharpDX;
using Point = System.Windows.Point;

namespace Elvozo.DirectX.Utilities
{
    /// <summary>
    /// Mesh helpers for DXEngine vertex data: normals of a PositionNormalTexture vertex array and ray - triangle intersection.
    /// </summary>
    public static class MeshUtils
    {
        /// <summary>
        /// Calculates the normals of the vertices from the triangles (indicesCount indices from startIndex): each vertex gets the sum of the
        /// (area weighted) normals of its triangles; when normalize is true the sums are normalized.
        /// </summary>
        public static void CalculateNormals(PositionNormalTexture[] vertices, int[] triangleIndices, int startIndex, int indicesCount, bool normalize)
        {
            if (vertices == null)
                throw new ArgumentNullException(nameof(vertices));

            if (triangleIndices == null)
                throw new ArgumentNullException(nameof(triangleIndices));

            // Normals are summed with += below, so they must start at zero or earlier values would
            // carry into the result.
            for (int i = 0; i < vertices.Length; i++)
                vertices[i].Normal = Vector3.Zero;

            // The range is cut to the array length and then trimmed to whole triangles. For
            // example, startIndex 0, indicesCount 10 and 12 indices give endIndex 10, then 10 -
            // (10 % 3) = 9, so three triangles are processed.
            int endIndex = Math.Min(startIndex + indicesCount, triangleIndices.Length);
            endIndex -= (endIndex - startIndex) % 3;

            for (int i = startIndex; i < endIndex; i += 3)
            {
                // Indices are not range checked here, so an index outside the vertices array
                // throws; GetTriangleIndicesArray replaces such indices with 0.
                int i1 = triangleIndices[i];
                int i2 = triangleIndices[i + 1];
                int i3 = triangleIndices[i + 2];

                var p1 = vertices[i1].Position;
                // The cross product's length is twice the triangle's area, so larger triangles
                // weigh more in the sums. Its direction follows the winding order p1, p2, p3.
                var triangleNormal = Vector3.Cross(vertices[i2].Position - p1, vertices[i3].Position - p1);

                vertices[i1].Normal += triangleNormal;
                vertices[i2].Normal += triangleNormal;
                vertices[i3].Normal += triangleNormal;
            }

            if (normalize)
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Vertices used by no triangle, or only by degenerate ones, keep a zero normal
                    // instead of being normalized.
                    if (!vertices[i].Normal.IsZero)
                        vertices[i].Normal.Normalize();
                }
            }
        }

        /// <summary>
        /// Returns the distance from the ray position to the intersection with the triangle (p1, p2, p3) or 0 when the ray does not hit the triangle.
        /// </summary>
        public static float GetRayTriangleIntersection(ref Ray ray, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            float distance;
            // SharpDX reports the distance along the ray to the hit point. A miss returns 0, so
            // callers cannot tell a miss from a hit at distance 0.
            if (ray.Intersects(ref p1, ref p2, ref p3, out distance))
                return distance;

            return 0;
        }
    }

    /// <summary>
    /// Fills PositionNormalTexture vertex arrays from WPF mesh data.
    /// </summary>
    public static class VertexUtils
    {
        public static void FillVertexBuffer(PositionNormalTexture[] vertices, IList<Point3D> positions, IList<Vector3D> normals, IList<Point> textureCoordinates)
        {
            // positions.Count sets the count, so normals, textureCoordinates and vertices must
            // each hold at least that many items.
            int count = positions.Count;
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];
                var normal = normals[i];
                var textureCoordinate = textureCoordinates[i];

                // Doubles are narrowed to float, so very large or very precise coordinates lose
                // precision.
                vertices[i].Position = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
                vertices[i].Normal = new Vector3((float)normal.X, (float)normal.Y, (float)normal.Z);
                vertices[i].TextureCoordinate = new Vector2((float)textureCoordinate.X, (float)textureCoordinate.Y);
            }
        }

        public static void FillVertexBuffer_UV(PositionNormalTexture[] vertices, IList<Point3D> positions, IList<Point> textureCoordinates)
        {
            int count = positions.Count;
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];
                var textureCoordinate = textureCoordinates[i];

                vertices[i].Position = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
                // This overload sets no normals, so they are zero until filled later, for example
                // by CalculateNormals.
                vertices[i].Normal = Vector3.Zero;
                vertices[i].TextureCoordinate = new Vector2((float)textureCoordinate.X, (float)textureCoordinate.Y);
            }
        }

        public static void FillVertexBuffer_Normals(PositionNormalTexture[] vertices, IList<Point3D> positions, IList<Vector3D> normals)
        {
            int count = positions.Count;
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];
                var normal = normals[i];

                vertices[i].Position = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
                vertices[i].Normal = new Vector3((float)normal.X, (float)normal.Y, (float)normal.Z);
                vertices[i].TextureCoordinate = Vector2.Zero;
            }
        }

        public static void FillVertexBuffer_Simple(PositionNormalTexture[] vertices, IList<Point3D> positions)
        {
            int count = positions.Count;
            for (int i = 0; i < count; i++)
            {
                var position = positions[i];

                vertices[i].Position = new Vector3((float)position.X, (float)position.Y, (float)position.Z);
                vertices[i].Normal = Vector3.Zero;
                vertices[i].TextureCoordinate = Vector2.Zero;
            }
        }
    }

    /// <summary>
    /// Helpers for WPF MeshGeometry3D data.
    /// </summary>
    public static class MeshGeometry3DUtils
    {
        /// <summary>
        /// Returns the triangle indices as an int array; indices that do not point to one of the positionsCount positions are set to 0.
        /// </summary>
        public static int[] GetTriangleIndicesArray(Int32Collection triangleIndices, int positionsCount)
        {
            if (triangleIndices == null)
                return null;

            // A null collection returns null instead of an empty array.
            int count = triangleIndices.Count;
            var indicesArray = new int[count];

            for (int i = 0; i < count; i++)
            {
                int index = triangleIndices[i];
                // An out-of-range index is replaced by 0 rather than dropped, so triangles stay
                // aligned. For example, positionsCount 4 and indices {0, 5, -1, 3} give {0, 0, 0,
                // 3}.
                indicesArray[i] = (index >= 0 && index < positionsCount) ? index : 0;
            }

            return indicesArray;
        }

        public static int[] ToArray(this Int32Collection triangleIndices, int positionsCount)
        {
            return GetTriangleIndicesArray(triangleIndices, positionsCount);
        }

        /// <summary>
        /// These WPF collections implement IList&lt;T&gt;, so the same instance is returned as an
        /// implicit reference conversion, without copying.
        /// </summary>
        public static IList<Point3D> AsGeneric(this Point3DCollection collection)
        {
            return collection;
        }

        public static IList<Vector3D> AsGeneric(this Vector3DCollection collection)
        {
            return collection;
        }

        public static IList<Point> AsGeneric(this PointCollection collection)
        {
            return collection;
        }
    }
}
