/*
 * These xUnit tests check Bounds math on SharpDX vectors: building a box from vertices, merging,
 * the rules for an empty box, cloning, transforming by a matrix, and gathering scene node bounds
 * through a filter. Every expected corner is worked out by hand from the inputs.
 */
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class BoundsTests
    {
        [Fact]
        public void CalculateBoundingBox_EnclosesAllVertexPositions()
        {
            // Worked: the x values 1, -4 and 2 give min -4 and max 2, the y values -2, 5 and 0
            // give -2 and 5, and the z values 3, 0 and -6 give -6 and 3.
            var vertices = new[]
            {
                new PositionNormalTexture(new Vector3(1, -2, 3), Vector3.UnitZ, Vector2.Zero),
                new PositionNormalTexture(new Vector3(-4, 5, 0), Vector3.UnitZ, Vector2.Zero),
                new PositionNormalTexture(new Vector3(2, 0, -6), Vector3.UnitZ, Vector2.Zero),
            };

            var boundingBox = Bounds.CalculateBoundingBox(vertices);

            Assert.Equal(new Vector3(-4, -2, -6), boundingBox.Minimum);
            Assert.Equal(new Vector3(2, 5, 3), boundingBox.Maximum);
            // The overload that takes plain Vector3 positions must give the same box as the
            // overload that takes vertices.
            Assert.Equal(boundingBox, Bounds.CalculateBoundingBox(new[] { new Vector3(1, -2, 3), new Vector3(-4, 5, 0), new Vector3(2, 0, -6) }));
        }

        [Fact]
        public void Add_MergesOnlyNonEmptyBounds()
        {
            var bounds = new Bounds();
            // Merging an empty Bounds into an empty one leaves the result empty.
            bounds.Add(new Bounds());
            Assert.True(bounds.IsEmpty);

            bounds.Add(new Bounds(new Vector3(0, 0, 0), new Vector3(1, 1, 1)));
            bounds.Add(new Bounds(new Vector3(-1, 2, 0.5f), new Vector3(0, 3, 0.7f)));
            // Worked: the boxes (0,0,0)-(1,1,1) and (-1,2,0.5)-(0,3,0.7) plus the point (4,-5,6)
            // give minimum (-1,-5,0) and maximum (4,3,6).
            bounds.Add(new Vector3(4, -5, 6));

            Assert.False(bounds.IsEmpty);
            Assert.Equal(new Vector3(-1, -5, 0), bounds.BoundingBox.Minimum);
            Assert.Equal(new Vector3(4, 3, 6), bounds.BoundingBox.Maximum);
        }

        [Fact]
        public void BoundsOfPointOrNaN_AreEmpty()
        {
            // A box whose minimum equals its maximum, that is a single point, counts as empty, and
            // so does a box with a NaN coordinate.
            Assert.True(new Bounds(new BoundingBox(new Vector3(1, 2, 3), new Vector3(1, 2, 3))).IsEmpty);
            Assert.True(new Bounds(new BoundingBox(new Vector3(float.NaN, 0, 0), new Vector3(1, 1, 1))).IsEmpty);
            Assert.False(new Bounds(new BoundingBox(new Vector3(0, 0, 0), new Vector3(1, 1, 1))).IsEmpty);
        }

        [Fact]
        public void Clone_OfPointBounds_IsNotEmpty()
        {
            var bounds = new Bounds();
            bounds.Add(new Vector3(1, 2, 3));

            // Built by Add from a single point, the bounds must clone to an equal, non-empty copy,
            // although a Bounds made directly from a point-sized BoundingBox is empty.
            var clone = bounds.Clone();

            Assert.False(clone.IsEmpty);
            Assert.Equal(bounds, clone);
        }

        public static TheoryData<Matrix, Vector3, Vector3> TransformCases()
        {
            // Worked for the box (0,0,0)-(1,2,3): scaling by (2,-1,1) gives x 0..2, y -2..0 and z
            // 0..3, and translating by 10 on x gives (10,-2,0)-(12,0,3). Rotating 90 degrees maps
            // (x,y) to (-y,x), so x spans -2..0 and y spans 0..1.
            return new TheoryData<Matrix, Vector3, Vector3>
            {
                // scale and translation only
                { Matrix.Scaling(2, -1, 1) * Matrix.Translation(10, 0, 0), new Vector3(10, -2, 0), new Vector3(12, 0, 3) },
                // rotation of 90 degrees around Z: (x, y) -> (-y, x); all corners are transformed
                { Matrix.RotationZ(MathUtil.PiOverTwo), new Vector3(-2, 0, 0), new Vector3(0, 1, 3) },
            };
        }

        [Theory]
        [MemberData(nameof(TransformCases))]
        public void Transform_GivesBoxAroundTransformedCorners(Matrix matrix, Vector3 expectedMinimum, Vector3 expectedMaximum)
        {
            var bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(1, 2, 3));

            // Transform takes the matrix by ref and changes the bounds in place.
            bounds.Transform(ref matrix);

            // The comparison allows float error, because rotating by PiOverTwo leaves small
            // rounding residues where exact zeros are expected.
            AssertNear(expectedMinimum, bounds.BoundingBox.Minimum);
            AssertNear(expectedMaximum, bounds.BoundingBox.Maximum);
        }

        [Fact]
        public void GetSceneNodesBounds_LeavesOutFilteredNodesInDeeperLevels()
        {
            var group = new SceneNode("group");
            group.AddChild(new SceneNode("shown") { Bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(1, 1, 1)) });
            group.AddChild(new SceneNode("hidden") { Bounds = new Bounds(new Vector3(10, 10, 10), new Vector3(11, 11, 11)) });
            // The group's bounds are forced up to date before the query. The expected result, only
            // the shown box (0,0,0)-(1,1,1), then shows that the filter is applied to the node one
            // level below the root.
            group.UpdateBounds(forceUpdate: true);

            var root = new SceneNode("root");
            root.AddChild(group);

            var bounds = SceneNode.GetSceneNodesBounds(root, sceneNode => sceneNode.Name != "hidden");

            Assert.Equal(new Vector3(0, 0, 0), bounds.BoundingBox.Minimum);
            Assert.Equal(new Vector3(1, 1, 1), bounds.BoundingBox.Maximum);
        }

        /// <summary>
        /// The comparison is per component and rounds to 4 decimal places.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.X, actual.X, 4);
            Assert.Equal(expected.Y, actual.Y, 4);
            Assert.Equal(expected.Z, actual.Z, 4);
        }
    }
}
