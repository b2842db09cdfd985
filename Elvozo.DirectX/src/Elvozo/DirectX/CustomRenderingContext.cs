using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// CustomRenderingContext is a RenderingContext that renders into back buffers given by the user
    /// (created with DXScene.CreateCustomRenderingContext) instead of the DXScene's own back buffer or swap chain.
    /// </summary>
    public class CustomRenderingContext : RenderingContext
    {
        public CustomRenderingContext(DXScene dxScene, DeviceContext deviceContext, ContextStatesManager contextStatesManager, string name = "CustomRenderingContext")
            : base(dxScene, deviceContext, contextStatesManager, name)
        {
        }
    }
}
