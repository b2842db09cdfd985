/*
 * Checks SpatialGrid, which splits a bounding box into equal cells. For each cell it records the
 * index of every vertex from one AddVertices call, together with that vertex's GridPoint.
 */
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class SpatialGridTests
    {
        [Fact]
        public void AddVertices_PutsEachVertexIntoItsCell()
        {
            // Four cells per axis over 0 to 8 makes each cell 2 units wide, so the cell is the
            // coordinate divided by 2, rounded down. For example, (3, 5, 7.9) falls in (1, 2, 3).
            var grid = new SpatialGrid(4, new BoundingBox(new Vector3(0, 0, 0), new Vector3(8, 8, 8)));

            grid.AddVertices(new[]
            {
                new PositionNormalTexture(new Vector3(1, 1, 1), Vector3.UnitZ, Vector2.Zero),   // cell (0, 0, 0)
                new PositionNormalTexture(new Vector3(3, 5, 7.9f), Vector3.UnitZ, Vector2.Zero), // cell (1, 2, 3)
                new PositionNormalTexture(new Vector3(1.5f, 0.5f, 1), Vector3.UnitZ, Vector2.Zero), // cell (0, 0, 0)
            });

            // x = 8 gives 4, which is clamped to 3. y = -3 is clamped to 0, and z = 20 is clamped
            // to 3.
            grid.AddVertices(new[] { new PositionNormalTexture(new Vector3(8, -3, 20), Vector3.UnitZ, Vector2.Zero) }); // on the maximum or outside: clamped to (3, 0, 3)

            Assert.Equal(4, grid.ItemCount);
            Assert.Equal(new[] { 0, 2 }, grid.CellIndices[0, 0, 0]);
            Assert.Equal(new[] { 1 }, grid.CellIndices[1, 2, 3]);
            Assert.Equal(new[] { 0 }, grid.CellIndices[3, 0, 3]); // indices are per AddVertices call
            Assert.Equal(new GridPoint(new Vector3(3, 5, 7.9f)), grid.CellEntries[1, 2, 3][0]);
            // A cell with no vertices stays null instead of holding an empty array.
            Assert.Null(grid.CellIndices[2, 2, 2]);
        }
    }
}
