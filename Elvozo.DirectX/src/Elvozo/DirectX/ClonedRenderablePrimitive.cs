using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// A RenderablePrimitive object that copies values from the originalRenderablePrimitive and
    /// renders the geometry with the specified material.
    /// <para>
    /// ClonedRenderablePrimitive is used during rendering in case that the original RenderablePrimitive is rendered with a non-supported effect.
    /// </para>
    /// </summary>
    /// <remarks>
    /// The RenderingQueue uses the <see cref="RenderablePrimitive.Material"/> to find the Effect that should be used to apply rendering effects. Before rendering, the RenderingQueue also calls the <see cref="RenderablePrimitive.UpdateMaterialStates"/> method, 
    /// which additionally adds the technique that is used to render the current context.<br />
    /// </remarks>
    public class ClonedRenderablePrimitive : RenderablePrimitive
    {
        public readonly RenderablePrimitive OriginalRenderablePrimitive;

        /// <summary>
        /// Constructor that must be used to create ClonedRenderablePrimitive instances.
        /// </summary>
        /// <param name="originalRenderablePrimitive">RenderablePrimitive object that will be cloned</param>
        /// <param name="material">Material to be applied when rendering this object.</param>
        /// <exception cref="ArgumentNullException">
        /// originalRenderablePrimitive
        /// </exception>
        public ClonedRenderablePrimitive(RenderablePrimitive originalRenderablePrimitive, Material material)
            : base(originalRenderablePrimitive.OriginalObject, material, originalRenderablePrimitive.PrimitiveTopology, originalRenderablePrimitive.InputLayoutType, originalRenderablePrimitive.VertexBufferBindings, originalRenderablePrimitive.IndexBuffer, originalRenderablePrimitive.IndexBufferFormat, originalRenderablePrimitive.IndexCount, originalRenderablePrimitive.StartIndexLocation, originalRenderablePrimitive.BaseVertexLocation, ref originalRenderablePrimitive.WorldMatrix, originalRenderablePrimitive.Bounds)
        {
            if (originalRenderablePrimitive == null)
                throw new ArgumentNullException("originalRenderablePrimitive");

            // These flags are not passed to the base constructor, so they are copied here to keep
            // culling and world transform the same as the original.
            IsWorldMatrixIdentity  = originalRenderablePrimitive.IsWorldMatrixIdentity;
            IsBackFaceMaterial     = originalRenderablePrimitive.IsBackFaceMaterial;
            IsFrontCounterClockwise = originalRenderablePrimitive.IsFrontCounterClockwise;

            OriginalRenderablePrimitive = originalRenderablePrimitive;
        }

        /// <summary>
        /// Delegates drawing to the original, so only the material and effect differ, while the
        /// geometry and its draw call stay shared.
        /// </summary>
        public override void RenderGeometry(RenderingContext renderingContext)
        {
            OriginalRenderablePrimitive.RenderGeometry(renderingContext);
        }
    }
}
