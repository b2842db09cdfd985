/*
 * Checks CameraDistanceSortedRenderingQueue, which enumerates its items in insertion order until
 * Sort orders them from the farthest to the nearest object for a camera. Sort raises
 * SortingCompleted and returns true only when the order changed. Adding an item drops the sorted
 * order until the next Sort, and disabling sorting brings back insertion order. The last test
 * checks SortUtility.SortByStateAscending on state values that differ only in their lowest bits.
 */
using System.Collections.Generic;
using System.Linq;
using Elvozo.DirectX;
using Elvozo.DirectX.Cameras;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Transparency sorting: the transparent rendering queue renders the objects furthest from the camera first.
    public class RenderingQueueSortingTests
    {
        /// <summary>
        /// Each primitive is a 2x2x2 box centered at (0, 0, z). The buffers and index format are
        /// null or default because the sort uses only the bounds.
        /// </summary>
        private static RenderablePrimitive CreatePrimitiveAt(float z, string name)
        {
            var bounds = new Bounds(new Vector3(-1, -1, z - 1), new Vector3(1, 1, z + 1));

            return new RenderablePrimitive(name, null, PrimitiveTopology.TriangleList, InputLayoutType.Position,
                                           new[] { new VertexBufferBinding() }, null, Format.R32_UInt, 3, 0, 0, bounds);
        }

        private static MatrixCamera CreateCamera(Vector3 position, Vector3 target)
        {
            // This is a right-handed view with Y up; a camera at z = 10 looking at the origin
            // looks along -Z.
            var view = Matrix.LookAtRH(position, target, Vector3.UnitY);
            var projection = Matrix.PerspectiveFovRH(MathUtil.PiOverFour, 1.0f, 0.1f, 1000f);

            return new MatrixCamera(view, projection);
        }

        private static string[] GetOrder(RenderingQueue renderingQueue)
        {
            // The name passed to CreatePrimitiveAt comes back as OriginalObject, so the render
            // order can be read as strings.
            return renderingQueue.Select(r => (string)r.OriginalObject).ToArray();
        }

        [Fact]
        public void TransparentQueue_IsSortedFromFurthestToNearest_AndResortedWhenCameraMoves()
        {
            var queue = new CameraDistanceSortedRenderingQueue("Transparent", true);
            queue.Add(CreatePrimitiveAt(-1, "near"));
            queue.Add(CreatePrimitiveAt(-10, "far"));
            queue.Add(CreatePrimitiveAt(-5, "middle"));

            int sortingCompletedCount = 0;
            int[] reportedIndexes = null;
            queue.SortingCompleted += (sender, e) =>
            {
                sortingCompletedCount++;
                reportedIndexes = e.SortedIndexes;
            };

            // From z = 10 the centers of near (-1), far (-10) and middle (-5) are 11, 20 and 15
            // away, so far comes first.
            var camera = CreateCamera(new Vector3(0, 0, 10), Vector3.Zero);

            Assert.True(queue.Sort(null, camera, false));
            Assert.True(queue.IsSorted);
            Assert.Equal(new[] { "far", "middle", "near" }, GetOrder(queue));
            Assert.Equal(1, sortingCompletedCount);
            // SortedIndexes lists insertion indexes in render order. Far was added second (1),
            // middle third (2) and near first (0). Only the first three entries are compared.
            Assert.Equal(new[] { 1, 2, 0 }, reportedIndexes.Take(3).ToArray());

            // Unchanged camera and objects: the order is still valid and no event is raised.
            Assert.False(queue.Sort(null, camera, false));
            Assert.Equal(1, sortingCompletedCount);

            // Camera on the other side: the order is reversed.
            var oppositeCamera = CreateCamera(new Vector3(0, 0, -30), Vector3.Zero);
            // From z = -30 the distances become 29, 20 and 25, so near is now the farthest.
            Assert.True(queue.Sort(null, oppositeCamera, false));
            Assert.Equal(new[] { "near", "middle", "far" }, GetOrder(queue));
            Assert.Equal(2, sortingCompletedCount);
        }

        [Fact]
        public void TransparentQueue_UsesInsertionOrder_WhenSortingIsDisabledOrItemsChanged()
        {
            var queue = new CameraDistanceSortedRenderingQueue("Transparent", true);
            queue.Add(CreatePrimitiveAt(-1, "near"));
            queue.Add(CreatePrimitiveAt(-10, "far"));

            var camera = CreateCamera(new Vector3(0, 0, 10), Vector3.Zero);

            Assert.True(queue.Sort(null, camera, false));
            Assert.Equal(new[] { "far", "near" }, GetOrder(queue));

            // Adding an item invalidates the sorted order until the next Sort.
            queue.Add(CreatePrimitiveAt(-20, "farthest"));
            // Right after Add the queue is unsorted and enumerates in insertion order, with the
            // new item last.
            Assert.False(queue.IsSorted);
            Assert.Equal(new[] { "near", "far", "farthest" }, GetOrder(queue));

            Assert.True(queue.Sort(null, camera, false));
            Assert.Equal(new[] { "farthest", "far", "near" }, GetOrder(queue));

            // Disabling sorting drops the sorted order.
            queue.IsSortingEnabled = false;
            Assert.False(queue.Sort(null, camera, false));
            Assert.Equal(new[] { "near", "far", "farthest" }, GetOrder(queue));
        }

        [Fact]
        public void SortByState_SortsLargeStateValuesThatDifferOnlyInTheLowBits()
        {
            // Queue indexes 1 and 0 with the two-sided and texture bits set: both values lie above 2^24.
            var items = new List<RenderablePrimitive> { CreatePrimitiveAt(0, "queue 1"), CreatePrimitiveAt(0, "queue 0") };
            // 2^24 = 16777216, and above it a float cannot hold every integer. These two values
            // differ only in the lowest bit, so a comparison done in float would see them as
            // equal.
            items[0].StateSortValue = 0x2100001;
            items[1].StateSortValue = 0x2100000;

            var indices = new[] { 0, 1 };

            // Item 0 has the larger value, so the input order is not ascending. The call returns
            // true and swaps the indices to 1, 0.
            Assert.True(SortUtility.SortByStateAscending(items, indices, 2, checkIsAlreadySorted: true));
            Assert.Equal(new[] { 1, 0 }, indices);
        }
    }
}
