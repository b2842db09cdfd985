using System;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Represents an instanced object that is rendered in a 3D scene.
    /// </summary>
    public class RenderableInstancedObjectsPrimitive : RenderableObjectNodePrimitive
    {
        /// <summary>
        /// VertexBufferBinding with instanceData (MeshInstancedPositionsStruct or MeshInstancedBrushStruct)
        /// </summary>
        public VertexBufferBinding InstanceBufferBinding;

        /// <summary>
        /// Number of instances
        /// </summary>
        public int InstancesCount;

        /// <summary>
        /// Defines the location of first instance to draw in the vertex buffer that is defined in InstanceBufferBinding
        /// </summary>
        public int StartInstanceIndex;


        /// <summary>
        /// If true than the ScreenSpace parameters in the shader are set to increase the size of each instance so that the onje il always visible (not ameller than 1 pixel in viewoprit).
        /// </summary>
        public bool UseScreenSpaceScaling;

        /// <summary>
        /// If true than the instance ID number is used for instance color
        /// </summary>
        public bool UseInstanceIdColor;

        /// <summary>
        /// If true than the instance object color is used (px_Color.b must be greater or equal to 0.5f).
        /// <para>Default value is true.</para>
        /// </summary>
        public bool UseInstanceObjectColor = true;


        /// <summary>
        /// Initializes a new instance of the <see cref="RenderableInstancedObjectsPrimitive"/> class.
        /// </summary>
        /// <param name="parentObjectNode">Parent object.</param>
        /// <param name="meshBase">MeshBase provides most of needed data.
        /// Used is: PrimitiveTopology, VertexBufferBindings, IndexBuffer, IndexBufferFormat, BaseVertexLocation, IndexCount, StartIndexLocation.</param>
        /// <param name="material">DXMAterial.</param>
        /// <param name="instanceBufferBinding">Buffer with instance definitions.</param>
        /// <param name="instancesCount">Number of instances.</param>
        /// <param name="startInstanceIndex">Index of the first instance.</param>
        public RenderableInstancedObjectsPrimitive(ObjectNode parentObjectNode, MeshBase meshBase, Material material, VertexBufferBinding instanceBufferBinding, int instancesCount, int startInstanceIndex = 0)
            : base(parentObjectNode, meshBase, material)
        {
            InstanceBufferBinding = instanceBufferBinding;
            InstancesCount = instancesCount;
            StartInstanceIndex = startInstanceIndex;

            // The lowest bit of StateSortValue is set for instanced primitives.
            StateSortValue = 1 << 0;
        }

        /// <summary>
        /// Method that must be implemented to render object's geometry.
        /// This method is called from the RenderTechnique when all other preparations and tests are done.
        /// </summary>
        /// <param name="renderingContext">RenderingContext</param>
        public override void RenderGeometry(RenderingContext renderingContext)
        {
            var dxDeviceContext = renderingContext.DeviceContext;
            ContextStatesManager contextStatesManager = renderingContext.ContextStatesManager;

            int vertexBindingsCount = VertexBufferBindings.Length;

            for (int i = 0; i < vertexBindingsCount; i++)
                contextStatesManager.SetVertexBuffer(i, VertexBufferBindings[i].Buffer, VertexBufferBindings[i].Stride, VertexBufferBindings[i].Offset);

            // The instance buffer is bound to the slot right after the mesh's own vertex buffers.
            // The input layout must expect the instance data in that slot.
            contextStatesManager.SetVertexBuffer(vertexBindingsCount, InstanceBufferBinding.Buffer, InstanceBufferBinding.Stride, InstanceBufferBinding.Offset);

            contextStatesManager.PrimitiveTopology = this.PrimitiveTopology;


            if (IndexBuffer != null)
            {
                contextStatesManager.SetIndexBuffer(IndexBuffer, this.IndexBufferFormat, 0);
                // Instances are drawn starting at StartInstanceIndex within the bound instance
                // buffer.
                dxDeviceContext.DrawIndexedInstanced(IndexCount, InstancesCount, this.StartIndexLocation, this.BaseVertexLocation, StartInstanceIndex); // use BaseVertexLocation === StartVertexLocation
            }
            else
            {
                // Without an index buffer, IndexCount is used as the vertex count and
                // StartIndexLocation as the first vertex.
                dxDeviceContext.DrawInstanced(IndexCount, InstancesCount, this.StartIndexLocation, StartInstanceIndex); // StartIndexLocation is used as StartVertexLocation
            }

            var renderingStatistics = renderingContext.DXScene.Statistics;
            if (renderingStatistics != null)
                renderingStatistics.ReportDrawCall(this.IndexCount * InstancesCount);
        }
    }
}
