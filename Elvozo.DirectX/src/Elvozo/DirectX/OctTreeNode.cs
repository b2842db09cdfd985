/*
 * Deprecated alias of MeshOctTreeNode whose single constructor passes an OctTree owner, node level
 * and box straight to the base.
 */
using System;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// OctTreeNode
    /// </summary>
    [Obsolete("OctTreeNode class is obsolete and can be removed in a future version. Please use MeshOctTreeNode instead.")]
    public class OctTreeNode : MeshOctTreeNode
    {
        public OctTreeNode(OctTree parentOctTree, int nodeLevel, BoundingBox boundingBox)
            : base(parentOctTree, nodeLevel, boundingBox)
        {
        }
    }
}
