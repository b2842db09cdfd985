using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Represents an object that is rendered in a 3D scene.
    /// This object uses ObjectNode as source of geometry, but the geometry can also be replaced - for example for text rendering.
    /// </summary>
    public class RenderableObjectNodePrimitive : RenderablePrimitive
    {
        /// <summary>
        /// Returns null when the original object is not an ObjectNode.
        /// </summary>
        public ObjectNode ParentObjectNode { get { return this.OriginalObject as ObjectNode; } }

        /// <summary>
        /// Construct without worldMatrix and without setting Indices related properties
        /// <para>Mostly used when Custom Dictionary with data for geometry rendering.</para>.
        /// <para>
        /// Used from technique.CreatePrimitives(ObjectNode dxObject).
        /// <para>They are calculated later with UpdateSceneObjectWorldParameters.</para>
        /// </para>
        /// </summary>
        public RenderableObjectNodePrimitive(ObjectNode parentObjectNode, MeshBase meshBase, Material material)
            : base(parentObjectNode,
                   material,
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   meshBase.IndexCount,
                   meshBase.StartIndexLocation,
                   meshBase.BaseVertexLocation,
                   meshBase.Bounds)
        {
            // Winding order is copied from the mesh so culling matches the mesh's geometry.
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }


        /// <summary>
        /// Construct without worldMatrix
        /// <para>Gets material from meshBase.Materials and IndexCount and StartIndexLocation from SubMesh.</para>
        /// </summary>
        public RenderableObjectNodePrimitive(ObjectNode parentObjectNode, MeshBase meshBase, SubMesh subMesh)
            : base(parentObjectNode,
                   meshBase.Materials[subMesh.MaterialIndex],
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   subMesh.IndexCount,
                   subMesh.StartIndexLocation,
                   meshBase.BaseVertexLocation,
                   meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }


        /// <summary>
        /// Construct without worldMatrix
        /// <para>And explicitly define indexCount and IndexLocation</para>
        /// <para>Mostly used when main DXMesh has many subMeshes where the same gedard is used.</para>
        /// <para>Used from technique.CreatePrimitives(CachedMeshData cachedMeshData).</para>
        /// <para>This construct should only be called when updating a SceneObject.</para>
        /// </summary>
        public RenderableObjectNodePrimitive(ObjectNode parentObjectNode, MeshBase meshBase, Material material, int indexCount, int startIndexLocation)
            : base(parentObjectNode,
                   material,
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   indexCount,
                   startIndexLocation,
                   meshBase.BaseVertexLocation,
                   meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }


        /// <summary>
        /// Construct WITH worldMatrix
        /// <para>Mostly used when one main DXMesh has also many subMeshes.
        /// <para>Used from technique.CreatePrimitives(ObjectNode dxObject).</para>
        /// </para>
        /// </summary>
        public RenderableObjectNodePrimitive(ObjectNode parentObjectNode, MeshBase meshBase, Material material, int indexCount, int startIndexLocation, ref Matrix worldMatrix)
            : base(parentObjectNode,
                   material,
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   indexCount,
                   startIndexLocation,
                   meshBase.BaseVertexLocation,
                   ref worldMatrix,
                   meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }


        /// <summary>
        /// Construct WITH worldMatrix
        /// <para>Mostly used when on main DXMesh has many subMeshes </para>
        /// <para>Used from UpdateSceneObject (Batching)</para>
        /// </summary>
        public RenderableObjectNodePrimitive(ObjectNode parentObjectNode, MeshBase meshBase, SubMesh subMesh, ref Matrix worldMatrix)
            : base(parentObjectNode,
                   meshBase.Materials[subMesh.MaterialIndex],
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   subMesh.IndexCount,
                   subMesh.StartIndexLocation,
                   meshBase.BaseVertexLocation,
                   ref worldMatrix,
                   meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }


        /// <summary>
        /// Construct WITH worldMatrix 
        /// <para>Used from UpdateSceneObject</para>
        /// <para>BaseVertexLocation does not influence the number of primitives.</para>
        /// <para>BaseVertexLocation is added to each vertex before sent to Vertex Shader. (respectively vertex order)</para>
        /// <para>Typically it is used from technique.CreatePrimitives(ObjectNode dxObject).</para>
        /// </summary>
        public RenderableObjectNodePrimitive(ObjectNode parentObjectNode, MeshBase meshBase, Material material, ref Matrix worldMatrix)
            : base(parentObjectNode,
                   material,
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   meshBase.IndexCount,
                   meshBase.StartIndexLocation,
                   meshBase.BaseVertexLocation,
                   ref worldMatrix,
                   meshBase.Bounds)
        {
            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }
    }
}
