using System.Collections.Generic;
using Elvozo.DirectX.Materials;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Screen space lines: the node builds its line mesh from the positions (no DirectX device is needed for that).
    public class ScreenSpaceLineNodeTests
    {
        [Fact]
        public void PolyLineNode_SkipsALineWhosePointsAreAllTheSame()
        {
            var multiPositions = new List<Vector3[]>
            {
                new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0) },
                new[] { new Vector3(2, 2, 2), new Vector3(2, 2, 2) }
            };

            var lineNode = new ScreenSpaceLineNode(multiPositions, isLineStrip: true, isEachLineClosed: false, new LineMaterial { IsPolyLine = true });

            // The first line with its two adjacency positions; the second line is left out.
            Assert.Equal(4, ((ScreenSpaceLineMesh)lineNode.GetMesh()).Positions.Length);
        }
    }
}
