using System.Collections.Generic;
using System.Linq;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class MeshOctTreeTests
    {
        // Two horizontal grids of 10 x 10 quads (400 triangles) from (0, 0) to (10, 10): the first at z = 0, the second at z = 5.
        private static void CreateTwoLayers(out PositionNormalTexture[] vertices, out int[] indices)
        {
            var vertexList = new List<PositionNormalTexture>();
            var indexList = new List<int>();

            foreach (float z in new[] { 0f, 5f })
            {
                // The second layer's indices start after the first layer's 11 x 11 = 121 vertices.
                int startIndex = vertexList.Count;

                for (int y = 0; y <= 10; y++)
                    for (int x = 0; x <= 10; x++)
                        vertexList.Add(new PositionNormalTexture(new Vector3(x, y, z), Vector3.UnitZ, new Vector2(x / 10f, y / 10f)));

                for (int y = 0; y < 10; y++)
                {
                    for (int x = 0; x < 10; x++)
                    {
                        // Rows are 11 vertices long: i0 + 1 is to the right, i0 + 11 is above and
                        // i0 + 12 is the opposite corner.
                        int i0 = startIndex + y * 11 + x;
                        // Both triangles are counter-clockwise seen from +Z, which matches the
                        // UnitZ normal.
                        indexList.AddRange(new[] { i0, i0 + 1, i0 + 12, i0, i0 + 12, i0 + 11 });
                    }
                }
            }

            vertices = vertexList.ToArray();
            indices = indexList.ToArray();
        }

        private static DXHitTestContext CreateHitTestContext()
        {
            return new DXHitTestContext(new DXHitTestOptions());
        }

        [Theory]
        [InlineData(2.3f, 7.6f, -10f, 1f)]   // from below: hits z = 0 first
        [InlineData(8.9f, 0.4f, 20f, -1f)]   // from above: hits z = 5 first
        [InlineData(5.5f, 5.2f, 2f, 1f)]     // from between the layers: only z = 5
        public void HitTest_FindsTheSameClosestTriangleAsTestingAllTriangles(float x, float y, float z, float directionZ)
        {
            CreateTwoLayers(out var vertices, out var indices);
            // At maxNodeLevel 4 the triangles spread over many small nodes, so the closest hit has
            // to be found across nodes.
            var octTree = new MeshOctTree(vertices, indices, maxNodeLevel: 4);
            var ray = new Ray(new Vector3(x, y, z), new Vector3(0, 0, directionZ));

            var octTreeHit = octTree.HitTest(ref ray, CreateHitTestContext());
            // The brute-force test over every triangle gives the reference result the octree must
            // match.
            var expectedHit = HitTester.HitTest(ray, vertices, indices, false, 0, false);

            Assert.NotNull(octTreeHit);
            Assert.NotNull(expectedHit);
            Assert.Equal(expectedHit.TriangleIndex, octTreeHit.TriangleIndex);
            Assert.Equal(expectedHit.DistanceToRayOrigin, octTreeHit.DistanceToRayOrigin, 4);
            Assert.Equal(x, octTreeHit.HitPosition.X, 4);
            Assert.Equal(y, octTreeHit.HitPosition.Y, 4);
        }

        [Fact]
        public void GetAllHitResults_ReturnsHitsOfBothLayersSortedByDistance()
        {
            CreateTwoLayers(out var vertices, out var indices);
            var octTree = new MeshOctTree(vertices, indices);
            var ray = new Ray(new Vector3(3.3f, 4.4f, 30f), new Vector3(0, 0, -1));

            var hits = octTree.GetAllHitResults(ref ray, CreateHitTestContext());

            Assert.Equal(2, hits.Count);
            // The ray starts at z = 30 and points down, so it is 25 units from the z = 5 layer and
            // 30 units from the z = 0 layer.
            Assert.Equal(25f, hits[0].DistanceToRayOrigin, 4);
            Assert.Equal(30f, hits[1].DistanceToRayOrigin, 4);
            Assert.True(hits[0].TriangleIndex >= 200);  // triangles of the second layer follow the first 200
            Assert.True(hits[1].TriangleIndex < 200);
        }

        [Fact]
        public void OctTreeHitHelper_ReturnsTheNextHitAfterEachReturnedTriangle()
        {
            CreateTwoLayers(out var vertices, out var indices);
            var hitHelper = new Common.OctTreeHitHelper(new MeshOctTree(vertices, indices));
            var ray = new Ray(new Vector3(3.3f, 4.4f, 30f), new Vector3(0, 0, -1));
            var hitTestContext = CreateHitTestContext();

            var first = hitHelper.GetNextHitTestResult(ref ray, hitTestContext, 0);
            // Passing the returned triangle index + 1 continues the search after that triangle;
            // after the last hit, null is returned.
            var second = hitHelper.GetNextHitTestResult(ref ray, hitTestContext, first.TriangleIndex + 1);

            Assert.Equal(25f, first.DistanceToRayOrigin, 4);
            Assert.Equal(30f, second.DistanceToRayOrigin, 4);
            Assert.Null(hitHelper.GetNextHitTestResult(ref ray, hitTestContext, second.TriangleIndex + 1));
        }

        [Fact]
        public void GetAllHitResults_ReturnsEveryHitTriangleOfAChildNode()
        {
            // Triangle 0 lies in one corner; triangles 1 and 2 lie above each other in the opposite corner's node.
            var positions = new[]
            {
                new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0),
                new Vector3(6, 6, 6), new Vector3(9, 6, 6), new Vector3(6, 9, 6),
                new Vector3(6, 6, 9), new Vector3(9, 6, 9), new Vector3(6, 9, 9),
            };
            // With null indices, each three consecutive positions form one triangle.
            var octTree = new MeshOctTree(positions, null, maxNodeLevel: 2);
            var ray = new Ray(new Vector3(6.5f, 6.5f, 20f), new Vector3(0, 0, -1));

            var hits = octTree.GetAllHitResults(ref ray, CreateHitTestContext());

            // Triangle 2 at z = 9 is 11 units from the ray origin and triangle 1 at z = 6 is 14,
            // so triangle 2 comes first.
            Assert.Equal(new[] { 2, 1 }, hits.Select(h => h.TriangleIndex));
        }

        [Fact]
        public void HitTest_AcceptsADirectionWhoseComponentsSumToZero()
        {
            CreateTwoLayers(out var vertices, out var indices);
            // The direction components sum to zero, which must not be read as a zero direction.
            // The ray reaches z = 5 after 2.5 direction lengths, at (4.8, 5.1), inside the grid.
            var ray = new Ray(new Vector3(2.3f, 2.6f, 10f), new Vector3(1, 1, -2));

            var hit = HitTester.HitTest(ray, vertices, indices, false, 0, false);

            Assert.NotNull(hit);
            Assert.Equal(5f, hit.HitPosition.Z, 4);
        }

        [Theory]
        [InlineData(11f, 5f, -10f, 0f, 0f, 1f)]  // passes beside the mesh
        [InlineData(5f, 5f, -10f, 0f, 0f, -1f)]  // points away from the mesh
        [InlineData(5f, 5f, 2f, 1f, 0f, 0f)]     // parallel to the layers
        public void HitTest_ReturnsNullWhenTheRayMissesTheMesh(float x, float y, float z, float dx, float dy, float dz)
        {
            CreateTwoLayers(out var vertices, out var indices);
            var octTree = new MeshOctTree(vertices, indices);
            var ray = new Ray(new Vector3(x, y, z), new Vector3(dx, dy, dz));

            Assert.Null(octTree.HitTest(ref ray, CreateHitTestContext()));
            Assert.Empty(octTree.GetAllHitResults(ref ray, CreateHitTestContext()));
        }

        [Fact]
        public void OctTree_KeepsEveryTriangleAndCountsNodesInEachLevel()
        {
            CreateTwoLayers(out var vertices, out var indices);
            var octTree = new MeshOctTree(vertices, indices, maxNodeLevel: 3);

            // No triangle may be lost while splitting: 400 triangles, one per three indices.
            Assert.Equal(indices.Length / 3, MeshOctTree.GetTrianglesCountInLevel(octTree.RootNode));

            var nodesInLevels = new int[octTree.MaxNodeLevel + 1];
            CountNodes(octTree.RootNode, nodesInLevels);

            // Level 2 must hold several nodes, otherwise the per-level comparison below would
            // check almost nothing.
            Assert.True(nodesInLevels[2] > 1);
            for (int level = 1; level <= octTree.MaxNodeLevel; level++)
                Assert.Equal(nodesInLevels[level], octTree.GetNodesCountInLevel(level));

            Assert.Equal(nodesInLevels.Sum(), octTree.GetNodesCountInAllLevels());
        }

        private static void CountNodes(MeshOctTreeNode node, int[] nodesInLevels)
        {
            nodesInLevels[node.NodeLevel]++;

            if (node.ChildNodes != null)
            {
                foreach (var childNode in node.ChildNodes)
                    CountNodes(childNode, nodesInLevels);
            }
        }
    }
}
