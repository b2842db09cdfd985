/*
 * Represents a mesh, or part of one, that belongs to an ObjectNode. The node is passed to the base
 * constructor, and ParentObjectNode reads it back. Each constructor uses the MeshBase's buffers,
 * topology, base vertex and bounds. They differ only in where the material and index range come
 * from: the whole mesh, a SubMesh, or an explicit count and start index. They also differ in
 * whether a world matrix is given. RenderableInstancedObjectsNode builds on the constructor that
 * takes the whole mesh.
 */
using SharpDX;

namespace Elvozo.DirectX
{
    public class RenderableObjectNode : RenderablePrimitive
    {
        public ObjectNode ParentObjectNode
        {
            // The as cast yields null instead of throwing when OriginalObject is not an
            // ObjectNode.
            get { return this.OriginalObject as ObjectNode; }
        }

        public RenderableObjectNode(ObjectNode parentObjectNode, MeshBase meshBase, Material material) : base(parentObjectNode, material, meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation, meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// The material is chosen by the submesh's index into the mesh material list. For example,
        /// a MaterialIndex of 2 picks the third entry of Materials. Unlike RenderableMesh, the
        /// bounds stay those of the whole mesh, not the submesh.
        /// </summary>
        public RenderableObjectNode(ObjectNode parentObjectNode, MeshBase meshBase, SubMesh subMesh) : base(parentObjectNode, meshBase.Materials[subMesh.MaterialIndex], meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, subMesh.IndexCount, subMesh.StartIndexLocation, meshBase.BaseVertexLocation, meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// The caller sets the index range directly. For example, an indexCount of 30 with a
        /// startIndexLocation of 60 draws indices 60 to 89 of the shared index buffer.
        /// </summary>
        public RenderableObjectNode(ObjectNode parentObjectNode, MeshBase meshBase, Material material, int indexCount, int startIndexLocation) : base(parentObjectNode, material, meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, indexCount, startIndexLocation, meshBase.BaseVertexLocation, meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// This works like the explicit-range overload but passes the world matrix by reference to
        /// the base.
        /// </summary>
        public RenderableObjectNode(ObjectNode parentObjectNode, MeshBase meshBase, Material material, int indexCount, int startIndexLocation, ref Matrix worldMatrix) : base(parentObjectNode, material, meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, indexCount, startIndexLocation, meshBase.BaseVertexLocation, ref worldMatrix, meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// This works like the submesh overload, with a world matrix added. The material still
        /// comes from meshBase.Materials, and the bounds still come from the whole mesh.
        /// </summary>
        public RenderableObjectNode(ObjectNode parentObjectNode, MeshBase meshBase, SubMesh subMesh, ref Matrix worldMatrix) : base(parentObjectNode, meshBase.Materials[subMesh.MaterialIndex], meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, subMesh.IndexCount, subMesh.StartIndexLocation, meshBase.BaseVertexLocation, ref worldMatrix, meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        public RenderableObjectNode(ObjectNode parentObjectNode, MeshBase meshBase, Material material, ref Matrix worldMatrix) : base(parentObjectNode, material, meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation, ref worldMatrix, meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }
    }
}
