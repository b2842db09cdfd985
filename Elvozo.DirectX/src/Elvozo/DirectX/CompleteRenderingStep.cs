using System.Collections.Generic;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Elvozo.DirectX
{
    /// <summary>
    /// CompleteRenderingStep is the last rendering step. It presents the SwapChain (if used), or flushes the rendering so that the
    /// final back buffer can be used by WPF; when a StagingBackBuffer is registered, the final back buffer is copied to it and
    /// the registered BackBufferReady callbacks are called with the mapped memory.
    /// </summary>
    public class CompleteRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// Longest time in milliseconds that is waited until the device context completes rendering.
        /// </summary>
        public const int DeviceContextFlushTimeoutMs = 2000;

        private readonly List<BackBufferReadyEventHandler> _callbacksToCall = new List<BackBufferReadyEventHandler>();

        public CompleteRenderingStep(string name, string description = null)
            : base(name, description)
        {
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            var deviceContext = renderingContext.DeviceContext;

            var stagingBackBuffer = renderingContext.StagingBackBuffer;
            var finalBackBuffer = renderingContext.FinalBackBuffer;

            if (stagingBackBuffer != null && finalBackBuffer != null)
            {
                deviceContext.CopyResource(finalBackBuffer, stagingBackBuffer);

                var stagingBackBufferDescription = renderingContext.StagingBackBufferDescription;
                var dataBox = deviceContext.MapSubresource(stagingBackBuffer, 0, MapMode.Read, MapFlags.None);

                var backBufferReadyEventArgs = new BackBufferReadyEventArgs(renderingContext, dataBox, stagingBackBufferDescription.Width, stagingBackBufferDescription.Height);

                // A callback can unregister itself (and change the list), so the callbacks are called from a copy.
                _callbacksToCall.Clear();
                if (renderingContext.StagingBackBufferMappedCallbacks != null)
                    _callbacksToCall.AddRange(renderingContext.StagingBackBufferMappedCallbacks);

                try
                {
                    for (int i = 0; i < _callbacksToCall.Count; i++)
                        _callbacksToCall[i](this, backBufferReadyEventArgs);
                }
                finally
                {
                    _callbacksToCall.Clear();

                    // A callback that removed the last registration already unmapped the staging texture (StagingBackBuffer is null then).
                    if (renderingContext.StagingBackBuffer == stagingBackBuffer)
                        deviceContext.UnmapSubresource(stagingBackBuffer, 0);
                }
            }

            if (renderingContext.SwapChain != null)
                renderingContext.SwapChain.Present(1, PresentFlags.None);
            else
                deviceContext.Flush(); // the shared back buffer is used by WPF after the rendering commands are sent to the GPU

            var waitUntilRendered = renderingContext.DXScene.waitUntilRendered;
            if (waitUntilRendered != null && waitUntilRendered.IsWaitingEnabled && !waitUntilRendered.IsWaitingForFrame)
                waitUntilRendered.StartBackgroundWaiting(deviceContext.NativePointer);
        }

        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.CompleteRenderTimeMs += stepExecutionTimeInMilliseconds;
        }
    }
}
