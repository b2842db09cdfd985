/*
 * Readies each frame before the scene is drawn: it makes sure a depth-stencil view exists, binds
 * the viewport and render targets from the rendering context, and clears color, depth and stencil.
 * It then resets the context state tracker to the device's default blend, depth-stencil and
 * rasterizer states with a triangle-list topology. Finally it raises the scene's
 * after-frame-initialized event.
 */
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX
{
    /// <summary>
    /// PrepareRenderTargetsRenderingStep prepares render targets (back buffers and depth-stencil buffers),
    /// sets render targets and clears back buffers before the scene is rendered.
    /// </summary>
    public class PrepareRenderTargetsRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// PrepareRenderTargetsRenderingStep constructor
        /// </summary>
        /// <param name="name">step name</param>
        /// <param name="description">step description</param>
        public PrepareRenderTargetsRenderingStep(string name, string description = null)
            : base(name, description)
        {
        }

        /// <summary>
        /// See RenderingStepBase.OnRun for more info about this method.
        /// </summary>
        protected override void OnRun(RenderingContext renderingContext)
        {
            var d3dDeviceContext = renderingContext.DeviceContext;
            var dxScene = renderingContext.DXScene;

            var backBufferRenderTargetView = renderingContext.CurrentRenderTargetView;
            var depthStencilView = renderingContext.CurrentDepthStencilView;

            // When this returns true, the scene's depth-stencil view replaces the one taken from
            // the context. SetBackBuffer is passed the same back buffer, description, render
            // target view and supersampling count, so only the depth view recorded in the context
            // changes.
            bool isDepthStencilViewCreated = renderingContext.DXScene.EnsureDepthStencilView();
            if (isDepthStencilViewCreated)
            {
                depthStencilView = renderingContext.DXScene.DepthStencilView;
                renderingContext.SetBackBuffer(renderingContext.CurrentBackBuffer,
                                               renderingContext.CurrentBackBufferDescription,
                                               backBufferRenderTargetView, depthStencilView,
                                               renderingContext.CurrentSupersamplingCount,
                                               false);
            }

            d3dDeviceContext.Rasterizer.SetViewport(renderingContext.CurrentViewport);

            // With no depth-stencil view, only the color target is bound and the depth clear below
            // is skipped.
            if (depthStencilView != null)
                d3dDeviceContext.OutputMerger.SetTargets(depthStencilView, backBufferRenderTargetView);
            else
                d3dDeviceContext.OutputMerger.SetTargets(backBufferRenderTargetView);

            // The back buffer is cleared to the scene's background color, so anything from the
            // previous frame is removed before drawing.
            d3dDeviceContext.ClearRenderTargetView(backBufferRenderTargetView, dxScene.BackgroundColor);

            // Depth is cleared to 1.0, the far end of the default 0 to 1 depth range, so the first
            // geometry drawn passes the depth test; stencil is cleared to 0.
            if (depthStencilView != null)
                d3dDeviceContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, (byte) 0);


            // Setting default shader resources and rasterizer states
            var contextStatesManager = renderingContext.ContextStatesManager;
            var commonStates = renderingContext.DXScene.DXDevice.CommonStates;

            // The geometry shader is cleared before Reset so that no geometry shader stays bound
            // from a previous frame.
            contextStatesManager.GeometryShader = null; // DX might use geometry shader for some special rendering
            contextStatesManager.Reset(false);

            contextStatesManager.BlendState = commonStates.DefaultBlendState;
            contextStatesManager.DepthStencilState = commonStates.DefaultOpaqueDepthStencilState;
            contextStatesManager.SetRasterizerState(commonStates.DefaultRasterizerState, true);
            contextStatesManager.PrimitiveTopology = PrimitiveTopology.TriangleList;
            contextStatesManager.pendingStateChanges = ContextStatesManager.StateChangeType.None;

            // Raised last, so handlers see bound targets, cleared buffers and default states, and
            // can still change them before the scene is rendered.
            renderingContext.DXScene.RaiseAfterFrameInitialized(renderingContext);
        }

        /// <summary>
        /// See RenderingStep.SaveExecutionTimeStatistics for more info about this method.
        /// </summary>
        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.PrepareRenderTimeMs += stepExecutionTimeInMilliseconds;
        }
    }
}
