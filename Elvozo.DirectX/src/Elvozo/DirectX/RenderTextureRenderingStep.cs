using System.Runtime.CompilerServices;
using Elvozo.DirectX.PostProcessing;
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderTextureRenderingStep renders a texture into the current render target of the RenderingContext.
    /// </summary>
    public static class RenderTextureRenderingStep
    {
        // One post process (that copies the source texture with a linear clamp sampler) is kept for each DXDevice.
        private static readonly ConditionalWeakTable<DXDevice, DownSamplePostProcess> _renderTexturePostProcesses = new ConditionalWeakTable<DXDevice, DownSamplePostProcess>();

        /// <summary>
        /// Renders the texture into the part of the current render target that is defined by the viewport in relative units
        /// (new ViewportF(0, 0, 1, 1) covers the whole render target).
        /// </summary>
        /// <param name="renderingContext">RenderingContext</param>
        /// <param name="textureShaderResourceView">ShaderResourceView of the texture</param>
        /// <param name="relativeViewport">viewport in relative units (0 to 1) of the current back buffer size</param>
        public static void RenderTexture(RenderingContext renderingContext, ShaderResourceView textureShaderResourceView, ViewportF relativeViewport)
        {
            var dxDevice = renderingContext.DXDevice;

            DownSamplePostProcess renderTexturePostProcess;
            lock (_renderTexturePostProcesses)
            {
                if (!_renderTexturePostProcesses.TryGetValue(dxDevice, out renderTexturePostProcess))
                {
                    renderTexturePostProcess = new DownSamplePostProcess();
                    renderTexturePostProcess.InitializeResources(dxDevice);

                    _renderTexturePostProcesses.Add(dxDevice, renderTexturePostProcess);
                }
            }

            var backBufferDescription = renderingContext.CurrentBackBufferDescription;
            var viewport = new ViewportF(relativeViewport.X * backBufferDescription.Width,
                                         relativeViewport.Y * backBufferDescription.Height,
                                         relativeViewport.Width * backBufferDescription.Width,
                                         relativeViewport.Height * backBufferDescription.Height);

            var deviceContext = renderingContext.DeviceContext;
            deviceContext.Rasterizer.SetViewport(viewport);

            renderTexturePostProcess.Render(renderingContext, textureShaderResourceView);

            renderingContext.ContextStatesManager.SetPixelShaderResource(null, 0);

            // The viewport of the RenderingContext is set back.
            deviceContext.Rasterizer.SetViewport(renderingContext.CurrentViewport);
        }
    }
}
