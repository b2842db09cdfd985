/*
 * RenderablePrimitiveBase is the common state of every draw item: its material and optional
 * override material, its world matrix and that matrix's inverse transpose, cached material flags,
 * the object it came from, and a set of rendering flags. The boolean properties each read or write
 * one bit of RenderingFlags. Subclasses provide RenderGeometry. Callers set WorldMatrix and
 * IsWorldMatrixIdentity together before calling CalculateWorldInverseTransposeMatrix.
 */
using SharpDX;

namespace Elvozo.DirectX
{
    public abstract class RenderablePrimitiveBase
    {
        /// <summary>
        /// Public field packing the boolean state; each property below toggles one bit, so callers
        /// may also set several bits at once.
        /// </summary>
        public RenderablePrimitiveRenderingFlags RenderingFlags;

        public Material Material;
        public Material OverrideMaterial;

        public Matrix WorldMatrix;
        public Matrix WorldInverseTransposeMatrix;

        /// <summary>
        /// RenderingQueue sets this to 0 in Add and ResetCachedMaterialFlags.
        /// </summary>
        public uint MaterialFlags; // Material flags are used in RenderingQueue to cache material parameters

        public readonly object OriginalObject;

        public object RelatedRenderablePrimitive;

        protected RenderablePrimitiveBase(Material material)
        {
            this.Material = material;

            // New primitives start visible with an identity transform, and every other flag is
            // cleared. WorldMatrix itself stays the default all-zero struct until it is assigned,
            // so code must check the flag rather than the matrix.
            RenderingFlags = RenderablePrimitiveRenderingFlags.IsVisible | RenderablePrimitiveRenderingFlags.IsWorldMatrixIdentity;
        }

        protected RenderablePrimitiveBase(Material material, object originalObject)
        {
            this.Material = material;
            this.OriginalObject = originalObject;

            RenderingFlags = RenderablePrimitiveRenderingFlags.IsVisible | RenderablePrimitiveRenderingFlags.IsWorldMatrixIdentity;
        }

        public abstract void RenderGeometry(RenderingContext renderingContext);
        
 
        /// <summary>
        /// Each flag property follows one pattern: the getter masks one bit and the setter ORs it
        /// in or ANDs with its complement. For example, with flags 3 (visible and identity),
        /// setting IsVisible false gives 3 &amp; ~1 = 2.
        /// </summary>
        public bool IsVisible
        {
            get { return (this.RenderingFlags & RenderablePrimitiveRenderingFlags.IsVisible) != 0; }
            set
            {
                if (value)
                    this.RenderingFlags |= RenderablePrimitiveRenderingFlags.IsVisible;
                else
                    this.RenderingFlags &= ~RenderablePrimitiveRenderingFlags.IsVisible;
            }
        }


        public bool IsFrontCounterClockwise
        {
            get { return (this.RenderingFlags & RenderablePrimitiveRenderingFlags.IsFrontCounterClockwise) != 0; }
            set
            {
                if (value)
                    this.RenderingFlags |= RenderablePrimitiveRenderingFlags.IsFrontCounterClockwise;
                else
                    this.RenderingFlags &= ~RenderablePrimitiveRenderingFlags.IsFrontCounterClockwise;
            }
        }

        public bool IsBackFaceMaterial
        {
            get { return (this.RenderingFlags & RenderablePrimitiveRenderingFlags.IsBackFaceMaterial) != 0; }
            set
            {
                if (value)
                    this.RenderingFlags |= RenderablePrimitiveRenderingFlags.IsBackFaceMaterial;
                else
                    this.RenderingFlags &= ~RenderablePrimitiveRenderingFlags.IsBackFaceMaterial;
            }
        }

        public bool IsWorldMatrixIdentity
        {
            get { return (this.RenderingFlags & RenderablePrimitiveRenderingFlags.IsWorldMatrixIdentity) != 0; }
            set
            {
                if (value)
                    this.RenderingFlags |= RenderablePrimitiveRenderingFlags.IsWorldMatrixIdentity;
                else
                    this.RenderingFlags &= ~RenderablePrimitiveRenderingFlags.IsWorldMatrixIdentity;
            }
        }

        public bool IsCastingShadow
        {
            get { return (this.RenderingFlags & RenderablePrimitiveRenderingFlags.IsCastingShadow) != 0; }
            set
            {
                if (value)
                    this.RenderingFlags |= RenderablePrimitiveRenderingFlags.IsCastingShadow;
                else
                    this.RenderingFlags &= ~RenderablePrimitiveRenderingFlags.IsCastingShadow;
            }
        }

        public bool IsReceivingShadow
        {
            get { return (this.RenderingFlags & RenderablePrimitiveRenderingFlags.IsReceivingShadow) != 0; }
            set
            {
                if (value)
                    this.RenderingFlags |= RenderablePrimitiveRenderingFlags.IsReceivingShadow;
                else
                    this.RenderingFlags &= ~RenderablePrimitiveRenderingFlags.IsReceivingShadow;
            }
        }

        /// <summary>
        /// With the identity flag set, the world matrix is not read and the result is the identity
        /// matrix. Otherwise the matrix is inverted and then transposed, the usual form for
        /// transforming normals.
        /// </summary>
        public void CalculateWorldInverseTransposeMatrix()
        {
            if (this.IsWorldMatrixIdentity)
            {
                this.WorldInverseTransposeMatrix = Matrix.Identity;
                return;
            }

            Matrix worldInverseMatrix;
            Matrix.Invert(ref this.WorldMatrix, out worldInverseMatrix);

            this.WorldInverseTransposeMatrix = Matrix.Transpose(worldInverseMatrix);
        }

        /// <summary>
        /// Each member is a separate bit (1, 2, 4, 8, 16, 32), so any combination fits in
        /// RenderingFlags without overlap.
        /// </summary>
        [System.Flags]
        public enum RenderablePrimitiveRenderingFlags : int
        {
            None = 0,
            IsVisible = 1 << 0,
            IsWorldMatrixIdentity = 1 << 1,
            IsFrontCounterClockwise = 1 << 2,
            IsBackFaceMaterial = 1 << 3,
            IsCastingShadow = 1 << 4,
            IsReceivingShadow = 1 << 5,
        }
    }
}
