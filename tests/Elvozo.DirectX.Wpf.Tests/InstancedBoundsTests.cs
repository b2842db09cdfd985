using System.Linq;
using System.Reflection;
using Elvozo.DirectX;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Models;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Wpf.Tests
{
    // Bounds of instanced objects (InstancedMeshGeometry3DNode.GetBoundingBox): the bounds of the instanced mesh
    // transformed by each instance's world matrix (translate, scale-and-translate and all-corners paths) and combined.
    public class InstancedBoundsTests
    {
        private static readonly Bounds UnitCubeBounds = new Bounds(new Vector3(-1, -1, -1), new Vector3(1, 1, 1));

        public static TheoryData<Matrix, Vector3, Vector3> SingleInstanceData => new TheoryData<Matrix, Vector3, Vector3>
        {
            // translation only
            { Matrix.Translation(10, 0, -5), new Vector3(9, -1, -6), new Vector3(11, 1, -4) },
            // scale and translation
            { Matrix.Scaling(2, 3, 4) * Matrix.Translation(0, 10, 0), new Vector3(-2, 7, -4), new Vector3(2, 13, 4) },
            // rotation: a box 2 x 2 x 6 rotated 90 degrees around Y lies along X
            { Matrix.Scaling(1, 1, 3) * Matrix.RotationY(MathUtil.PiOverTwo), new Vector3(-3, -1, -1), new Vector3(3, 1, 1) },
        };

        [Theory]
        [MemberData(nameof(SingleInstanceData))]
        public void BoundsOfOneInstanceFollowItsWorldMatrix(Matrix world, Vector3 expectedMinimum, Vector3 expectedMaximum)
        {
            var instances = new[] { new InstanceData(world, Color4.White) };

            var boundingBox = InstancedMeshGeometry3DNode.GetBoundingBox(instances, UnitCubeBounds, 0, 1);

            AssertVectorsEqual(expectedMinimum, boundingBox.Minimum);
            AssertVectorsEqual(expectedMaximum, boundingBox.Maximum);
        }

        [Fact]
        public void BoundsCombineOnlyTheInstancesInTheRange()
        {
            var instances = new[]
            {
                new InstanceData(Matrix.Translation(-100, 0, 0), Color4.White), // outside the range
                new InstanceData(Matrix.Translation(-10, 0, 0), Color4.White),
                new InstanceData(Matrix.Scaling(2) * Matrix.Translation(0, 20, 0), Color4.White),
                new InstanceData(Matrix.Translation(100, 0, 0), Color4.White)   // outside the range
            };

            var boundingBox = InstancedMeshGeometry3DNode.GetBoundingBox(instances, UnitCubeBounds, 1, 2);

            AssertVectorsEqual(new Vector3(-11, -1, -2), boundingBox.Minimum);
            AssertVectorsEqual(new Vector3(2, 22, 2), boundingBox.Maximum);
        }

        // InstancedMeshNode in a DXScene whose Direct3D device is never created: the data is set before the scene,
        // so no instance buffer is created.
        private class InstancedMeshNodeInScene : InstancedMeshNode
        {
            public InstancedMeshNodeInScene(MeshBase dxMesh) : base(dxMesh)
            {
            }

            public void SetParentDXScene(DXScene dxScene)
            {
                parentDXScene = dxScene;
            }
        }

        [Fact]
        public void ScreenSpaceScaledBoundsAllowInstancesCountLargerThanTheData()
        {
            var mesh = new SimpleMesh<Vector3>(new[] { new Vector3(-1, -1, -1), new Vector3(1, 1, 1) }, null, InputLayoutType.Position);
            var node = new InstancedMeshNodeInScene(mesh);
            node.SetInstanceData(new[] { new InstanceData(Matrix.Translation(0, 0, -10), Color4.White) });
            node.InstancesCount = 2;
            node.UseScreenSpaceScaling = true;

            var dxScene = new DXScene(new DXDevice(new DXDeviceConfiguration()));
            dxScene.Camera = new MatrixCamera(Matrix.Identity, Matrix.PerspectiveFovRH(MathUtil.PiOverFour, 1.0f, 0.1f, 100f));
            node.SetParentDXScene(dxScene);

            node.UpdateBounds(forceUpdate: true);

            Assert.NotNull(node.Bounds);
        }

        // DXCubeMap flips a face's packed 4-byte pixels by its FlipBitmapType: FlipX mirrors left to right
        // and FlipXY also top to bottom. A 2 x 2 image with one byte value per pixel: 1 2 / 3 4.
        [Theory]
        [InlineData(DXCubeMap.FlipBitmapType.FlipX, new byte[] { 2, 1, 4, 3 })]
        [InlineData(DXCubeMap.FlipBitmapType.FlipXY, new byte[] { 4, 3, 2, 1 })]
        public void CubeMapFlipsMoveThePixelsOfAFace(DXCubeMap.FlipBitmapType flipType, byte[] expectedPixels)
        {
            var image = new byte[] { 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4 };
            var processImageContent = typeof(DXCubeMap).GetMethod("ProcessImageContent", BindingFlags.NonPublic | BindingFlags.Static);

            var flipped = (byte[])processImageContent.Invoke(null, new object[] { image, 2, flipType });

            Assert.Equal(expectedPixels, flipped.Where((value, index) => index % 4 == 0).ToArray());
        }

        private static void AssertVectorsEqual(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.X, actual.X, 4);
            Assert.Equal(expected.Y, actual.Y, 4);
            Assert.Equal(expected.Z, actual.Z, 4);
        }
    }
}
