/*
 * Wraps a mesh, or one submesh of it, as geometry that can be drawn, optionally with its own world
 * matrix. Every constructor takes the vertex buffers, index buffer and topology from the MeshBase.
 * The submesh versions pass the submesh to the base, draw only its index range and use its bounds
 * when it has any, falling back to the mesh bounds otherwise. Every version copies the mesh's
 * winding order.
 */
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    public sealed class RenderableMesh : RenderablePrimitive
    {
        public readonly MeshBase MeshBase;
        public readonly SubMesh SubMesh;

        public RenderableMesh(MeshBase meshBase, Material material) : base(meshBase, material, meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation, meshBase.Bounds)
        {
            MeshBase = meshBase;
            // A null SubMesh marks an instance that draws the whole mesh.
            SubMesh = null;

            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        public RenderableMesh(MeshBase meshBase, Material material, ref Matrix worldMatrix) : base(meshBase, material, meshBase.PrimitiveTopology, meshBase.InputLayoutType, meshBase.VertexBufferBindings, meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation, ref worldMatrix, meshBase.Bounds)
        {
            MeshBase = meshBase;
            SubMesh = null;

            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// The submesh overloads pass the submesh itself to the base constructor, not the MeshBase,
        /// and replace the whole-mesh index range with the submesh's IndexCount and
        /// StartIndexLocation.
        /// </summary>
        public RenderableMesh(MeshBase meshBase, SubMesh submesh, Material material)
            : base(submesh, material,
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   submesh.IndexCount,
                   submesh.StartIndexLocation,
                   meshBase.BaseVertexLocation)
        {
            MeshBase = meshBase;
            SubMesh = submesh;

            // No world matrix is supplied here, so the geometry is marked as identity and rendered
            // in its local coordinates.
            IsWorldMatrixIdentity = true;

            // Submesh bounds are tighter when present. Otherwise the bounds of the whole mesh are
            // used, which still enclose the submesh.
            if (submesh.HasBounds)
                this.Bounds = submesh.Bounds;
            else
                this.Bounds = meshBase.Bounds;

            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        public RenderableMesh(MeshBase meshBase, SubMesh submesh, Material material, ref Matrix worldMatrix)
            : base(submesh, material,
                   meshBase.PrimitiveTopology,
                   meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer,
                   meshBase.IndexBufferFormat,
                   submesh.IndexCount,
                   submesh.StartIndexLocation,
                   meshBase.BaseVertexLocation)
        {
            MeshBase = meshBase;
            SubMesh = submesh;

            WorldMatrix = worldMatrix;
            // This must follow the assignment above because it reads WorldMatrix. It returns the
            // identity instead if IsWorldMatrixIdentity is already true.
            CalculateWorldInverseTransposeMatrix();


            if (submesh.HasBounds)
                this.Bounds = submesh.Bounds;
            else
                this.Bounds = meshBase.Bounds;

            IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }
    }
}
