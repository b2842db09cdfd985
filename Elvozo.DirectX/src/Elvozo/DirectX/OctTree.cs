/*
 * Deprecated alias of MeshOctTree. Each of its four constructors passes its arguments unchanged to
 * the matching base constructor, so building, optimizing and hit-testing the tree all happen in
 * MeshOctTree. Either a full vertex buffer or plain positions can be given, with or without a
 * bounding box.
 */
using System;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// OctTree class holds an octree structure with triangles. Each node has bounding box and 8 child nodes.
    /// OctTree and OctTreeNode classes are used for faster hit-testing.
    /// </summary>
    [Obsolete("OctTree class is obsolete and can be removed in a future version. Please use MeshOctTree instead.")]
    public class OctTree : MeshOctTree
    {
        /// <summary>
        /// With no box given, the base passes an empty BoundingBox, so the bounds are computed from
        /// the vertex positions.
        /// </summary>
        public OctTree(PositionNormalTexture[] vertexBufferArray, int[] indicesArray, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
            : base(vertexBufferArray, indicesArray, maxNodeLevel, expandChildBoundingBoxes)
        {
        }

        public OctTree(PositionNormalTexture[] vertexBufferArray, int[] indicesArray, BoundingBox boundingBox, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
            : base(vertexBufferArray, indicesArray, boundingBox, maxNodeLevel, expandChildBoundingBoxes)
        {
        }

        public OctTree(Vector3[] positionsArray, int[] indicesArray, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
            : base(positionsArray, indicesArray, maxNodeLevel, expandChildBoundingBoxes)
        {
        }

        public OctTree(Vector3[] positionsArray, int[] indicesArray, BoundingBox boundingBox, int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
            : base(positionsArray, indicesArray, boundingBox, maxNodeLevel, expandChildBoundingBoxes)
        {
        }
    }
}
