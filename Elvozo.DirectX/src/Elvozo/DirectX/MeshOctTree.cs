using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// OctTree class holds an oct-tree structure with triangles. Each node has bounding box and 8 child nodes.
    /// </summary>
    public class MeshOctTree
    {
        // Root node of oct tree
        public MeshOctTreeNode RootNode;


        // Store expandChildBoundingBoxes and maxNodeLevel - this can be modified later to change nodes hit-testing
        public readonly float ExpandChildBoundingBoxes;
        public readonly int MaxNodeLevel;



        internal readonly PositionNormalTexture[] vertexBufferArray;
        internal readonly Vector3[] positionsArray;
        internal readonly int[] indicesArray;


        /// <summary>
        /// OctTree constructor
        /// </summary>
        /// <param name="vertexBufferArray">vertex buffer used to create oct-tree structure</param>
        /// <param name="indicesArray">indices array used to create oct-tree structure</param>
        /// <param name="maxNodeLevel">maximum levels of oct-structure</param>
        /// <param name="expandChildBoundingBoxes">percent of box size to expand child bounding boxes - to prevent hit-test skipping long triangles or lines that cross only child node</param>
        public MeshOctTree(PositionNormalTexture[] vertexBufferArray, int[] indicesArray, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
            : this(vertexBufferArray, indicesArray, new BoundingBox(), maxNodeLevel, expandChildBoundingBoxes)
        {
        }

        /// <summary>
        /// If boundingBox is empty, it is computed from all vertices. maxNodeLevel counts the root
        /// as level 1, so 4 levels allow up to 1 + 8 + 64 + 512 nodes.
        /// </summary>
        public MeshOctTree(PositionNormalTexture[] vertexBufferArray, int[] indicesArray, BoundingBox boundingBox, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        {
            MaxNodeLevel = maxNodeLevel;
            ExpandChildBoundingBoxes = expandChildBoundingBoxes;

            if (Bounds.IsBoundingBoxEmpty(ref boundingBox))
                boundingBox = Bounds.CalculateBoundingBox(vertexBufferArray);

            RootNode = new MeshOctTreeNode(parentMeshOctTree: this, nodeLevel: 1, boundingBox: boundingBox);

            // With no indices, the vertices are read in order as a triangle list, so 9 vertices
            // give 3 triangles.
            if (indicesArray == null || indicesArray.Length == 0) // we need all triangles
            {
                var positionCount = vertexBufferArray.Length;

                // Because we need indices, we will provide normal sequence of indices for positions
                indicesArray = new int[positionCount];

                for (int i = 0; i < positionCount; i++)
                {
                    indicesArray[i] = i;
                }
            }

            this.vertexBufferArray = vertexBufferArray;
            this.positionsArray = null;
            this.indicesArray = indicesArray;

            int count = 0;

            int indexCount = indicesArray.Length;
            // Trailing indices that do not form a full triangle are dropped. For example, 10
            // indices give 9, which is 3 triangles.
            indexCount = indexCount - indexCount % 3; // ignore last incomplete triangle

            int vertexBufferCount = vertexBufferArray.Length;

            for (int i = 0; i < indexCount; i += 3)
            {
                int index0 = indicesArray[i];
                int index1 = indicesArray[i + 1];
                int index2 = indicesArray[i + 2];

                // Only the upper bound is checked, so a negative index here still throws
                // IndexOutOfRangeException.
                if (index0 >= vertexBufferCount || index1 >= vertexBufferCount || index2 >= vertexBufferCount)
                    continue; // skipp invalid triangle

                float p1X = vertexBufferArray[index0].Position.X;
                float p1Y = vertexBufferArray[index0].Position.Y;
                float p1Z = vertexBufferArray[index0].Position.Z;

                float p2X = vertexBufferArray[index1].Position.X;
                float p2Y = vertexBufferArray[index1].Position.Y;
                float p2Z = vertexBufferArray[index1].Position.Z;

                float p3X = vertexBufferArray[index2].Position.X;
                float p3Y = vertexBufferArray[index2].Position.Y;
                float p3Z = vertexBufferArray[index2].Position.Z;

                var triangleMinimum = new Vector3(p1X < p2X ? (p1X < p3X ? p1X : p3X) : (p2X < p3X ? p2X : p3X), // min X
                    p1Y < p2Y ? (p1Y < p3Y ? p1Y : p3Y) : (p2Y < p3Y ? p2Y : p3Y), // min Y
                    p1Z < p2Z ? (p1Z < p3Z ? p1Z : p3Z) : (p2Z < p3Z ? p2Z : p3Z)); // min Z

                var triangleMaximum = new Vector3(p1X > p2X ? (p1X > p3X ? p1X : p3X) : (p2X > p3X ? p2X : p3X), // max X
                    p1Y > p2Y ? (p1Y > p3Y ? p1Y : p3Y) : (p2Y > p3Y ? p2Y : p3Y), // max Y
                    p1Z > p2Z ? (p1Z > p3Z ? p1Z : p3Z) : (p2Z > p3Z ? p2Z : p3Z)); // max Z

                var triangleBoundingBox = new BoundingBox(triangleMinimum, triangleMaximum);

                // Triangles are numbered by count. Skipped triangles take no number, so a
                // triangle's number is its position among the valid triangles only, not i / 3.
                RootNode.AddTriangle(count, ref triangleBoundingBox);

                count++;
            }

            // Bounding boxes are shrunk to the triangles actually added, including the root box,
            // so a box passed in by the caller may end up smaller.
            RootNode.Optimize(removeEmptyChildNodes: true, moveSingleChildToParent: true);
        }


        public MeshOctTree(Vector3[] positionsArray, int[] indicesArray, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
            : this(positionsArray, indicesArray, new BoundingBox(), maxNodeLevel, expandChildBoundingBoxes)
        {
        }

        /// <summary>
        /// This follows the same rules as the vertex buffer constructor but reads plain positions.
        /// Exactly one of positionsArray and vertexBufferArray is left non-null.
        /// </summary>
        public MeshOctTree(Vector3[] positionsArray, int[] indicesArray, BoundingBox boundingBox, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        {
            MaxNodeLevel = maxNodeLevel;
            ExpandChildBoundingBoxes = expandChildBoundingBoxes;

            if (Bounds.IsBoundingBoxEmpty(ref boundingBox))
                boundingBox = Bounds.CalculateBoundingBox(positionsArray);

            RootNode = new MeshOctTreeNode(parentMeshOctTree: this, nodeLevel: 1, boundingBox: boundingBox);


            if (indicesArray == null || indicesArray.Length == 0) // we need all triangles
            {
                var positionCount = positionsArray.Length;

                // Because we need indices, we will provide normal sequence of indices for positions
                indicesArray = new int[positionCount];

                for (int i = 0; i < positionCount; i++)
                {
                    indicesArray[i] = i;
                }
            }

            this.positionsArray = positionsArray;
            this.vertexBufferArray = null;
            this.indicesArray = indicesArray;

            int count = 0;

            int indexCount = indicesArray.Length;
            indexCount = indexCount - indexCount % 3; // ignore last incomplete triangle

            var positionsCount = positionsArray.Length;

            for (int i = 0; i < indexCount; i += 3)
            {
                int index0 = indicesArray[i];
                int index1 = indicesArray[i + 1];
                int index2 = indicesArray[i + 2];

                if (index0 >= positionsCount || index1 >= positionsCount || index2 >= positionsCount)
                    continue; // skipp invalid triangle

                var p1 = positionsArray[index0];
                var p2 = positionsArray[index1];
                var p3 = positionsArray[index2];

                var triangleMinimum = new Vector3(Math.Min(p1.X, Math.Min(p2.X, p3.X)), // min X
                                                  Math.Min(p1.Y, Math.Min(p2.Y, p3.Y)), // min Y
                                                  Math.Min(p1.Z, Math.Min(p2.Z, p3.Z))); // min Z

                var triangleMaximum = new Vector3(Math.Max(p1.X, Math.Max(p2.X, p3.X)), // max X
                                                  Math.Max(p1.Y, Math.Max(p2.Y, p3.Y)), // max Y
                                                  Math.Max(p1.Z, Math.Max(p2.Z, p3.Z))); // max Z

                var triangleBoundingBox = new BoundingBox(triangleMinimum, triangleMaximum);

                RootNode.AddTriangle(count, ref triangleBoundingBox);

                count++;
            }

            RootNode.Optimize(removeEmptyChildNodes: true, moveSingleChildToParent: true);
        }


        #region HitTest

        /// <summary>
        /// HitTest method check the ray hit test against this OctTree and returns the closest hit result
        /// </summary>
        /// <param name="ray"></param>
        /// <param name="hitTestContext"></param>
        /// <returns></returns>
        public DXRayHitTestResult HitTest(ref Ray ray, DXHitTestContext hitTestContext)
        {
            if (!HitTester.IsValidRay(ref ray))
                return null; // ray is not valid

            return RootNode.HitTest(ref ray, hitTestContext);
        }


        /// <summary>
        /// GetAllHitResults method check the ray hit test against this OctTree and returns all hit results sorted by distance to ray origin
        /// </summary>
        /// <param name="ray"></param>
        /// <param name="hitTestContext"></param>
        /// <returns></returns>
        public List<DXRayHitTestResult> GetAllHitResults(ref Ray ray, DXHitTestContext hitTestContext)
        {
            var results = new List<DXRayHitTestResult>();
            if (!HitTester.IsValidRay(ref ray))
                return results; // ray is not valid

            RootNode.GetAllHitResults(ref ray, hitTestContext, results);

            // Results from the octree nodes are sorted nearest first. A list with 0 or 1 results
            // is returned without sorting.
            if (results.Count > 1)
                results.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));

            return results;
        }

        #endregion


        /// <summary>
        /// Get number of notes in specified level.
        /// </summary>
        /// <param name="nodeLevel"></param>
        /// <returns></returns>
        public int GetNodesCountInLevel(int nodeLevel)
        {
            // Only nodes exactly at nodeLevel are counted. The root is level 1 (the only node in that level).
            if (nodeLevel <= 1)
                return nodeLevel == 1 ? 1 : 0;

            int nodesCount = 0;
            MeshOctTreeNode.CollectNodesCountInLevel(RootNode, nodeLevel, countChildNodes: true, nodesCount: ref nodesCount);

            return nodesCount;
        }

        /// <summary>
        /// Get number of all nodes in all levels
        /// </summary>
        /// <returns></returns>
        public int GetNodesCountInAllLevels()
        {
            // This counts every node in the tree, the root included.
            int nodesCount = 0;
            for (int nodeLevel = 1; nodeLevel <= MaxNodeLevel; nodeLevel++)
                nodesCount += GetNodesCountInLevel(nodeLevel);

            return nodesCount;
        }

        /// <summary>
        /// CollectBoundingBoxesInLevel method recursively get all bounding boxes in specified level.
        /// </summary>
        /// <param name="nodeLevel"></param>
        /// <param name="getActualBoundingBox">If true the the method will get the actual node boundary that is based on the triangles in the node.
        /// If false the method will get the node box.</param>
        /// <param name="collectOnlyNodesWithTriangles">specifies whether to collect bounding-boxes only from nodes that have triangles</param>
        /// <returns></returns>
        public List<BoundingBox> CollectBoundingBoxesInLevel(int nodeLevel, bool getActualBoundingBox = true, bool collectOnlyNodesWithTriangles = true)
        {
            var boundsList = new List<BoundingBox>();
            MeshOctTreeNode.CollectBoundingBoxesInLevel(RootNode, nodeLevel, getActualBoundingBox, collectOnlyNodesWithTriangles, boundsList);

            return boundsList;
        }

        /// <summary>
        /// Helper method that collect all triangles in OctTree under given node that are in node level
        /// </summary>
        /// <param name="node">MeshOctTreeNode that is used for searching for Items</param>
        /// <returns>Number of items that are under current MeshOctTreeNode node level</returns>
        public static int GetTrianglesCountInLevel(MeshOctTreeNode node)
        {
            // Search for all Items that are in this node level
            int itemsCount = 0;
            MeshOctTreeNode.GetTrianglesCountInLevel(node, true, ref itemsCount);

            return itemsCount;
        }


        /// <summary>
        /// Builds one line per level from 1 to MaxNodeLevel, showing the nodes that exist out of
        /// the 8^(level-1) possible, for example 64 at level 3. The box dimensions come only from
        /// nodes that have triangles.
        /// </summary>
        public string GetNodeStatistics()
        {
            var sb = new StringBuilder();

            int allItemsCount = 0;
            var childNodesCounts = new List<int>();
            var boundsList = new List<BoundingBox>();

            for (int levelIndex = 1; levelIndex <= MaxNodeLevel; levelIndex++)
            {
                childNodesCounts.Clear();
                boundsList.Clear();
                MeshOctTreeNode.CollectNodesTrianglesCountInLevel(RootNode, levelIndex, childNodesCounts);
                MeshOctTreeNode.CollectBoundingBoxesInLevel(RootNode, levelIndex, getActualBoundingBox: true, collectOnlyNodesWithTriangles: true, boundingBoxes: boundsList);

                var itemsCount = childNodesCounts.Sum();
                allItemsCount += itemsCount;

                // Calculate min and max bounds size
                double minBoundsSize = double.MaxValue;
                // The size compared is the box volume, but the dimensions are what gets printed.
                // If no box is collected, both stay at zero.
                double maxBoundsSize = 0;

                Vector3 minDimension = new Vector3(0, 0, 0), maxDimension = new Vector3(0, 0, 0);

                foreach (var bounds in boundsList)
                {
                    float xSize = bounds.Maximum.X - bounds.Minimum.X;
                    float ySize = bounds.Maximum.Y - bounds.Minimum.Y;
                    float zSize = bounds.Maximum.Z - bounds.Minimum.Z;

                    var boundsSize = xSize * ySize * zSize;
                    if (boundsSize < minBoundsSize)
                    {
                        minBoundsSize = boundsSize;
                        minDimension = new Vector3(xSize, ySize, zSize);
                    }
                    if (boundsSize > maxBoundsSize)
                    {
                        maxBoundsSize = boundsSize;
                        maxDimension = new Vector3(xSize, ySize, zSize);
                    }
                }

                var childNodesCount = childNodesCounts.Count;

                sb.AppendFormat(CultureInfo.InvariantCulture, "Level {0}: Child nodes count: {1}/{2}; Min BoundsSize: {3:0.###}; Max BoundsSize: {4:0.###};  Triangles count: {5}: ",
                                levelIndex,
                                childNodesCount,
                                Math.Pow(8, levelIndex - 1), // calculate number of possible nodes
                                minDimension,
                                maxDimension,
                                itemsCount);

                if (childNodesCount == 0)
                    sb.Append("0");
                else
                    sb.Append(string.Join(", ", childNodesCounts.Select(x => x.ToString())));

                sb.AppendLine();
            }

            // Each triangle uses 3 indices, so for example 100 triangles give 300 indices.
            sb.AppendFormat("Total triangles count: {0} (triangle indices: {1})\r\n", allItemsCount, allItemsCount * 3);

            return sb.ToString();
        }
    }
}
