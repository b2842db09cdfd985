/*
 * RenderableMeshPrimitive turns a MeshBase into a draw item for RenderablePrimitive, either for
 * the whole mesh or for one SubMesh range. Every constructor forwards the mesh's topology, input
 * layout, vertex bindings, index buffer format and base vertex location to the base constructor,
 * and copies the mesh's winding order. The overloads differ in the original object (given
 * explicitly, or else the mesh or submesh itself) and in whether a world matrix is supplied.
 * SubMesh overloads take index count and start from the submesh, prefer its index buffer, and
 * choose bounds in the body instead of passing them to the base.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Elvozo.DirectX
{
    public sealed class RenderableMeshPrimitive : RenderablePrimitive
    {
        public readonly MeshBase MeshBase;
        public readonly SubMesh SubMesh;

        /// <summary>
        /// Draws the mesh's full index range with the mesh's bounds, recording the caller's object
        /// as the original object.
        /// </summary>
        public RenderableMeshPrimitive(object originalObject, MeshBase meshBase, Material material)
          : base(originalObject, material,
                 meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                 meshBase.VertexBufferBindings,
                 meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation,
                 meshBase.Bounds)
        {
            this.MeshBase = meshBase;
            this.SubMesh = null;
            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// Delegates with no material; the mesh becomes the original object.
        /// </summary>
        public RenderableMeshPrimitive(MeshBase meshBase)
            : this(meshBase, (Material)null)
        {
        }

        /// <summary>
        /// The mesh itself is passed as the original object.
        /// </summary>
        public RenderableMeshPrimitive(MeshBase meshBase, Material material)
            : base(meshBase, material,
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation, 
                   meshBase.Bounds)
        {
            this.MeshBase = meshBase;
            this.SubMesh = null;
            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }



        /// <summary>
        /// With a matrix, the base constructor also receives the world matrix and the mesh bounds.
        /// </summary>
        public RenderableMeshPrimitive(object originalObject, MeshBase meshBase, Material material, ref Matrix worldMatrix)
            : base(originalObject, material,
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation, 
                   ref worldMatrix, meshBase.Bounds)
        {
            this.MeshBase = meshBase;
            this.SubMesh = null;

            // The bounds received from the mesh are cloned before being moved into world space, so
            // the transform changes a private copy rather than the object the mesh handed over.
            this.Bounds = this.Bounds.Clone();
            this.Bounds.Transform(ref worldMatrix);

            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// Same as the previous overload, with the mesh as the original object.
        /// </summary>
        public RenderableMeshPrimitive(MeshBase meshBase, Material material, ref Matrix worldMatrix)
            : base(meshBase, material,
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   meshBase.IndexBuffer, meshBase.IndexBufferFormat, meshBase.IndexCount, meshBase.StartIndexLocation, meshBase.BaseVertexLocation,
                   ref worldMatrix, meshBase.Bounds)
        {
            this.MeshBase = meshBase;
            this.SubMesh = null;

            this.Bounds = this.Bounds.Clone();
            this.Bounds.Transform(ref worldMatrix);

            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }
        

        /// <summary>
        /// Only the submesh's index range is drawn. Its IndexBuffer is used when set, and the
        /// mesh's buffer otherwise.
        /// </summary>
        public RenderableMeshPrimitive(object originalObject, MeshBase meshBase, SubMesh submesh, Material material)
            : base(originalObject, material,
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   submesh.IndexBuffer ?? meshBase.IndexBuffer, meshBase.IndexBufferFormat,
                   submesh.IndexCount, submesh.StartIndexLocation, meshBase.BaseVertexLocation)
        {
            if(submesh == null)
                throw new ArgumentNullException("submesh");

            this.MeshBase = meshBase;
            this.SubMesh = submesh;

            // No matrix is given, so the primitive is marked as having an identity world
            // transform.
            this.IsWorldMatrixIdentity = true;

            // Submesh bounds win when present; a submesh without bounds shares the mesh's bounds
            // object.
            if (submesh.Bounds != null)
                this.Bounds = submesh.Bounds;
            else
                this.Bounds = meshBase.Bounds;

            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// The submesh, not the mesh, becomes the original object here.
        /// </summary>
        public RenderableMeshPrimitive(MeshBase meshBase, SubMesh submesh, Material material)
            : base(submesh, material,
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   submesh.IndexBuffer ?? meshBase.IndexBuffer, meshBase.IndexBufferFormat,
                   submesh.IndexCount, submesh.StartIndexLocation, meshBase.BaseVertexLocation)
        {
            if (submesh == null)
                throw new ArgumentNullException("submesh");

            this.MeshBase = meshBase;
            this.SubMesh = submesh;

            this.IsWorldMatrixIdentity = true;

            if (submesh.Bounds != null)
                this.Bounds = submesh.Bounds;
            else
                this.Bounds = meshBase.Bounds;

            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// In the submesh overloads that take a matrix, the bounds are assigned without
        /// transformation and stay in mesh space.
        /// </summary>
        public RenderableMeshPrimitive(MeshBase meshBase, SubMesh submesh, Material material, ref Matrix worldMatrix)
            : base(submesh, material,
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   submesh.IndexBuffer ?? meshBase.IndexBuffer, meshBase.IndexBufferFormat,
                   submesh.IndexCount, submesh.StartIndexLocation, meshBase.BaseVertexLocation)
        {
            if (submesh == null)
                throw new ArgumentNullException("submesh");

            this.MeshBase = meshBase;
            this.SubMesh = submesh;

            // The matrix and the identity flag must be set before
            // CalculateWorldInverseTransposeMatrix, because it reads both. If the flag were still
            // the default true, a non-identity matrix would get an identity inverse transpose.
            this.WorldMatrix = worldMatrix;
            this.IsWorldMatrixIdentity = worldMatrix.IsIdentity;
            this.CalculateWorldInverseTransposeMatrix();

            if (submesh.Bounds != null)
                this.Bounds = submesh.Bounds;
            else
                this.Bounds = meshBase.Bounds;

            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }

        /// <summary>
        /// Same as the previous overload, but records the caller's object as the original object.
        /// </summary>
        public RenderableMeshPrimitive(object originalObject, MeshBase meshBase, SubMesh submesh, Material material, ref Matrix worldMatrix)
            : base(originalObject, material, 
                   meshBase.PrimitiveTopology, meshBase.InputLayoutType,
                   meshBase.VertexBufferBindings,
                   submesh.IndexBuffer ?? meshBase.IndexBuffer, meshBase.IndexBufferFormat,
                   submesh.IndexCount, submesh.StartIndexLocation, meshBase.BaseVertexLocation)
        {
            if (submesh == null)
                throw new ArgumentNullException("submesh");

            this.MeshBase = meshBase;
            this.SubMesh = submesh;

            this.WorldMatrix = worldMatrix;
            this.IsWorldMatrixIdentity = worldMatrix.IsIdentity;
            this.CalculateWorldInverseTransposeMatrix();

            if (submesh.Bounds != null)
                this.Bounds = submesh.Bounds;
            else
                this.Bounds = meshBase.Bounds;

            this.IsFrontCounterClockwise = meshBase.IsFrontCounterClockwise;
        }
    }
}
