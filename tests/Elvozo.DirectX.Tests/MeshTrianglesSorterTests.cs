/*
 * Checks MeshTrianglesSorter, which reorders a mesh's triangle indices so that triangles farther
 * from the camera come first. SortByCameraDistance returns true only when the new order differs
 * from the previous one. One sorter is reused for three camera positions, so each call is compared
 * with the order left by the call before it.
 */
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class MeshTrianglesSorterTests
    {
        // Three triangles at z = 0, z = 10 and z = 5 (in this order).
        private static readonly PositionNormalTexture[] Vertices = CreateVertices(0, 10, 5);
        /// <summary>
        /// Index i points at vertex i, so triangle k uses indices 3k to 3k + 2.
        /// </summary>
        private static readonly int[] Indices = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };

        private static PositionNormalTexture[] CreateVertices(params float[] zValues)
        {
            var vertices = new PositionNormalTexture[zValues.Length * 3];
            for (int i = 0; i < zValues.Length; i++)
            {
                vertices[i * 3] = new PositionNormalTexture(new Vector3(0, 0, zValues[i]), Vector3.UnitZ, Vector2.Zero);
                vertices[i * 3 + 1] = new PositionNormalTexture(new Vector3(1, 0, zValues[i]), Vector3.UnitZ, Vector2.Zero);
                vertices[i * 3 + 2] = new PositionNormalTexture(new Vector3(0, 1, zValues[i]), Vector3.UnitZ, Vector2.Zero);
            }

            return vertices;
        }

        [Fact]
        public void SortByCameraDistance_OrdersFarthestFirstAndReportsOnlyChanges()
        {
            var sorter = new MeshTrianglesSorter(Vertices, Indices);

            // From z = -20 the triangles at z 0, 10 and 5 are about 20, 30 and 25 away. The order
            // is therefore triangle 1, then 2, then 0.
            Assert.True(sorter.SortByCameraDistance(new Vector3(0.3f, 0.3f, -20))); // camera below: z = 10 is the farthest
            Assert.Equal(new[] { 3, 4, 5, 6, 7, 8, 0, 1, 2 }, sorter.SortedIndicesArray);

            Assert.False(sorter.SortByCameraDistance(new Vector3(0.3f, 0.3f, -25))); // same order

            // From z = 30 the distances become 30, 20 and 25, so the order is triangle 0, then 2,
            // then 1.
            Assert.True(sorter.SortByCameraDistance(new Vector3(0.3f, 0.3f, 30)));  // camera above: z = 0 is the farthest
            Assert.Equal(new[] { 0, 1, 2, 6, 7, 8, 3, 4, 5 }, sorter.SortedIndicesArray);
        }
    }
}
