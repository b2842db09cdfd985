/*
 * Holds the state each renderable piece of geometry carries: its material and an optional override
 * material, winding and back-face flags, a world matrix with a cached inverse transpose, and a
 * flags word. Subclasses issue the actual draw in RenderGeometry. The cached matrix is recomputed
 * only by CalculateWorldInverseTransposeMatrix, so callers run it after changing WorldMatrix, as
 * RenderableMesh does.
 */
using System;
using SharpDX;

namespace Elvozo.DirectX
{
    public abstract class RenderableGeometryBase
    {
        public Material Material;
        public Material OverrideMaterial;

        public bool IsFrontCounterClockwise;
        public bool IsBackFaceMaterial;

        /// <summary>
        /// WorldMatrix for transforming local object's vertices to world positions. All vertices must be multiplied with this matrix during rendering.
        /// </summary>
        public Matrix WorldMatrix;

        public Matrix WorldInverseTransposeMatrix;
        public bool IsWorldMatrixIdentity;

        public uint Flags;

        public abstract void RenderGeometry(RenderingContext renderingContext);

        protected RenderableGeometryBase(Material material)
        {
            this.Material = material;
        }

        public void ClearFlags()
        {
            Flags = 0;
        }

        public void CalculateWorldInverseTransposeMatrix()
        {
            // The identity test skips a full 4x4 inversion, since the inverse transpose of the
            // identity is the identity itself.
            if (IsWorldMatrixIdentity)
            {
                WorldInverseTransposeMatrix = Matrix.Identity;
                return;
            }

            Matrix inverseMatrix;
            Matrix.Invert(ref WorldMatrix, out inverseMatrix);
            // Transposing the inverse gives the matrix commonly used to transform normals, so they
            // stay perpendicular to surfaces under non-uniform scaling.
            WorldInverseTransposeMatrix = Matrix.Transpose(inverseMatrix);
        }

    }
}
