/*
 * Draws many copies of one mesh in a single instanced draw call and records scene statistics.
 */
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    public class RenderableInstancedObjectsNode : RenderableObjectNode
    {
        public VertexBufferBinding InstanceBufferBinding;
        public int InstancesCount;
        public int StartInstanceLocation;
        public bool UseInstanceObjectColor = true;
        /// <summary>
        /// The value is fixed in the constructor, so assigning InstancesCount later does not change
        /// what the statistics report.
        /// </summary>
        private readonly int _totalIndicesCount;    //indices of all instances

        public RenderableInstancedObjectsNode(ObjectNode parentObjectNode, MeshBase meshBase, Material material, VertexBufferBinding instanceBufferBinding, int instancesCount, int startInstanceLocation = 0) : base(parentObjectNode, meshBase, material)
        {
            InstanceBufferBinding = instanceBufferBinding;
            InstancesCount = instancesCount;
            StartInstanceLocation = startInstanceLocation;
            // For example, a mesh with IndexCount 36 drawn as 100 instances gives 3600.
            _totalIndicesCount = IndexCount * instancesCount;
        }


        public override void RenderGeometry(RenderingContext renderingContext)
        {
            DeviceContext context = renderingContext.DeviceContext;
            ContextStatesManager statesManager = renderingContext.ContextStatesManager;

            // Mesh vertex buffers take slots 0 to Length-1, which leaves slot Length free for the
            // instance buffer bound next. With one mesh buffer, the instance data goes to slot 1.
            for (int i = 0; i < VertexBufferBindings.Length; i++)
            {
                statesManager.SetVertexBuffer(i,
                                              VertexBufferBindings[i].Buffer,
                                              VertexBufferBindings[i].Stride,
                                              VertexBufferBindings[i].Offset);
            }

            //set an extra instance object vertex buffer
            statesManager.SetVertexBuffer(VertexBufferBindings.Length,
                                          InstanceBufferBinding.Buffer, 
                                          InstanceBufferBinding.Stride,
                                          InstanceBufferBinding.Offset);

            statesManager.PrimitiveTopology = PrimitiveTopology;

            // Without an index buffer, IndexCount is passed as the vertex count per instance and
            // StartIndexLocation as the start vertex.
            if (IndexBuffer != null)
            {
                statesManager.SetIndexBuffer(IndexBuffer, IndexBufferFormat, 0);
                context.DrawIndexedInstanced(IndexCount, InstancesCount, StartIndexLocation, BaseVertexLocation, StartInstanceLocation);
            }
            else
            {
                context.DrawInstanced(IndexCount, InstancesCount, StartIndexLocation, StartInstanceLocation);
            }

            // Statistics are optional. Each call counts as one draw call, however many instances
            // it draws.
            if (renderingContext.DXScene.Statistics != null)
            {
                renderingContext.DXScene.Statistics.DrawCallsCount++;
                renderingContext.DXScene.Statistics.DrawnIndicesCount += _totalIndicesCount;
            }
        }
    }
}
