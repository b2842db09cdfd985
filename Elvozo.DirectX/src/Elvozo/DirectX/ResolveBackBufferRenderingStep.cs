using System;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics;

using Elvozo.DirectX.PostProcessing;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ResolveBackBufferRenderingStep is a rendering step CrateRenderingTarget (See DXScene.RenderingSteps property).
    /// The ResolveBackBufferRenderingStep is responsible for resolving multi-sampled and/or super-sampled buffers
    /// to the final back buffer (that is typically the back buffer created by SwapChain that can be directly viewed in a WinForms or WPF window).
    /// <para>
    /// This step is by default added at the end of the RenderingSteps list.
    /// </para>
    /// <para>
    /// If custom rendering target is used (the destination buffer is created with Texture2D with different dimensions then the back buffer)
    /// then this rendering step must ResizeDeviceDependentResources() method with the new custom rendering size
    /// (use the SetCustomDestinationBuffer and ClearCustomDestinationBuffer methods to set/clear the RenderingStepDataKeys.DestinationBufferToResolve).
    /// </para>
    /// </summary>
    public class ResolveBackBufferRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// Sync object passed to the logger for warnings from this step.
        /// </summary>
        private static readonly object LogSyncRoot = new object();

        /// <summary>
        /// Only one of the two down-sample post processes is kept at a time. OnRun disposes the one
        /// the current ResolveFilter does not need.
        /// </summary>
        private DownSampleWithFilerPostProcess _downSampleWithFilerPostProcess;
        private DownSamplePostProcess _downSamplePostProcess;

        public bool ResolveMultisampledBackBuffer { get; set; }
        public bool ResolveSuperSampledBackBuffer { get; set; }

        public Texture2D DestinationBuffer { get; private set; }
        public Texture2DDescription DestinationBufferDescription { get; private set; }
        public RenderTargetView DestinationRenderTargetView { get; private set; }

        public SupersamplingResolveFilterType ResolveFilter
        {
            get { return _resolveFilter; }
            set
            {
                // Changing the filter only clears the flag. The filtered post process is recreated
                // in OnRun when its FilterType no longer matches.
                isPostProcessReady = false;
                _resolveFilter = value;
            }
        }
        private SupersamplingResolveFilterType _resolveFilter;

        public float CenterPixelWeight
        {
            get { return _centerPixelWeight; }
            set 
            {
                // The value is pushed to an existing filtered post process now, and it is also
                // copied to that post process again on each run.
                _centerPixelWeight = value;

                if (_downSampleWithFilerPostProcess != null)
                    _downSampleWithFilerPostProcess.CenterPixelWeight = value;

                isPostProcessReady = false;
            }
        }
        private float _centerPixelWeight;

        public float TexelOffsetsScale
        {
            get { return _texelOffsetsScale; }
            set
            {
                _texelOffsetsScale = value;

                if (_downSampleWithFilerPostProcess != null)
                    _downSampleWithFilerPostProcess.TexelOffsetsScale = value;

                isPostProcessReady = false;
            }
        }
        private float _texelOffsetsScale;


        /// <summary>
        /// The setters for ResolveFilter, CenterPixelWeight and TexelOffsetsScale clear this flag.
        /// </summary>
        internal bool isPostProcessReady = true;


        public ResolveBackBufferRenderingStep(string name, string description = null) : base(name, description)
        {
            _resolveFilter = SupersamplingResolveFilterType.RotatedFilterSize5;

            _centerPixelWeight = 0;
            _texelOffsetsScale = 1.0f;

            ResolveMultisampledBackBuffer = true;
            ResolveSuperSampledBackBuffer = true;
        }

        /// <summary>
        /// By default rendering backbuffer is resolved to the final back buffer that is typically the back buffer created by SwapChain that can be directly viewed in a WinForms or WPF window.
        /// If custom rendering target is used (the destination buffer is created with Texture2D with different dimensions then the back buffer)
        /// then this rendering step must ResizeDeviceDependentResources() method with the new custom rendering size
        /// SetCustomDestinationBuffer and ClearCustomDestinationBuffer methods set/clear the RenderingStepDataKeys.DestinationBufferToResolve.
        /// <para>
        /// Note that this method does not resize destination buffers. The CrateRenderingTarget should be created with custom render targets (the DestinationBuffer, DestinationBufferDescription, DestinationRenderTargetView):
        /// <code>
        /// var mainRenderingTarget = DXScene.RenderingSteps.OfType&lt;CrateRenderingTarget&gt;().FirstOrDefault();
        /// if (mainRenderingTarget != null)
        /// {
        ///     mainRenderingTarget.CustomBufferTexture2D = texture2D_1;
        ///     mainRenderingTarget.CustomBufferDescription = texture2DDescription_1;
        ///     mainRenderingTarget.CustomRenderTargetView = renderTargetView_1;
        /// }
        /// </code>
        /// </para>
        /// </summary>
        /// <param name="destinationBuffer">destinationBuffer</param>
        /// <param name="destinationBufferDescription">destinationBufferDescription</param>
        /// <param name="destinationRenderTargetView">destinationRenderTargetView</param>
        /// <exception cref="DXEngineException">Both DestinationRenderTargetView and DestinationBuffer must be set;destinationBufferDescription</exception>
        public void SetCustomDestinationBuffer(Texture2D destinationBuffer, Texture2DDescription destinationBufferDescription, RenderTargetView destinationRenderTargetView)
        {
            // A buffer without a render target view is rejected. A view without a buffer is still
            // accepted, and OnRun then treats it as no custom destination because it only checks
            // DestinationBuffer.
            if (destinationBuffer != null && destinationRenderTargetView == null)
                throw new DXEngineException("Both DestinationRenderTargetView and DestinationBuffer must be set");

            if (destinationBuffer != null)
            {
                // An empty size is rejected only when a buffer is given, so clearing can pass a
                // default description.
                if (destinationBufferDescription.Width == 0 || destinationBufferDescription.Height == 0)
                    throw new DXEngineException("Size in destinationBufferDescription must not be empty");
            }

            DestinationBufferDescription = destinationBufferDescription;
            DestinationBuffer = destinationBuffer;
            DestinationRenderTargetView = destinationRenderTargetView;
        }

        public void ClearCustomDestinationBuffer()
        {
            // The default description has zero size. This passes the checks because the buffer is
            // null.
            SetCustomDestinationBuffer(null, new Texture2DDescription(), null);
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            // The sample count comes from the current back buffer, so a single-sampled buffer
            // never gets an MSAA resolve even when the flag is set.
            if (ResolveMultisampledBackBuffer && renderingContext.CurrentBackBufferDescription.SampleDescription.Count > 1) // multi-sampled buffer
            {
                Resource resolveBackBuffer;

                // The MSAA buffer is resolved straight to the custom destination only when no SSAA
                // pass follows. Otherwise the SSAA down-sample would read from a buffer that was
                // never resolved into.
                if (DestinationBuffer != null && (!ResolveSuperSampledBackBuffer || renderingContext.CurrentSupersamplingCount <= 1))
                {
                    // Resolve MSAA buffer directly to the destination buffer
                    resolveBackBuffer = DestinationBuffer;
                }
                else if (renderingContext.CurrentBackBufferDescription.SampleDescription.Count > 1 && renderingContext.SSAABackBuffer != null)
                {
                    // The MSAA buffer is resolved into the SSAA buffer, which is then down-sampled
                    // below.
                    resolveBackBuffer = renderingContext.SSAABackBuffer;
                }
                else
                {
                    resolveBackBuffer = renderingContext.FinalBackBuffer;
                }

                // ResolveSubresource needs the source and destination to have matching size and
                // format. The current back buffer format is used for both.
                renderingContext.DeviceContext.ResolveSubresource(renderingContext.CurrentBackBuffer, 0, resolveBackBuffer, 0, renderingContext.CurrentBackBufferDescription.Format);

                // After resolving into the final buffer, the final buffer becomes the current back
                // buffer. This is done only for the scene's main context and not for a per-thread
                // context.
                if (resolveBackBuffer == renderingContext.FinalBackBuffer && Object.ReferenceEquals(renderingContext.DXScene.RenderingContext, renderingContext))
                    renderingContext.SetBackBuffer(renderingContext.FinalBackBuffer, renderingContext.FinalBackBufferDescription, renderingContext.FinalRenderTargetView, null, renderingContext.CurrentSupersamplingCount, true);
            }


            // This runs after the MSAA resolve, so it reads the already resolved SSAA buffer
            // through SSAAShaderResourceView.
            if (ResolveSuperSampledBackBuffer && renderingContext.CurrentSupersamplingCount > 1) // super-sampled buffer
            {
                var srcShaderResourceView = renderingContext.SSAAShaderResourceView;

                if (srcShaderResourceView == null)
                {
                    DXEngineLogger.WarnWithId(LogSyncRoot, Id, "ResolveBackBufferRenderingStep cannot down-sample SSAA buffer because renderingContext.SSAAShaderResourceView is not defined but CurrentSupersamplingCount is bigger then 1");

                    // The step returns without drawing, so the destination keeps whatever was
                    // there before.
                    return;
                }

                StandardPostProcess downSamplePostProcess;

                if (ResolveFilter == SupersamplingResolveFilterType.None)
                {
                    if (_downSampleWithFilerPostProcess != null)
                    {
                        _downSampleWithFilerPostProcess.Dispose();
                        _downSampleWithFilerPostProcess = null;
                    }

                    if (_downSamplePostProcess == null)
                    {
                        _downSamplePostProcess = new DownSamplePostProcess();
                        _downSamplePostProcess.InitializeResources(renderingContext.DXDevice);
                    }

                    downSamplePostProcess = _downSamplePostProcess;
                }
                else
                {
                    if (_downSamplePostProcess != null)
                    {
                        _downSamplePostProcess.Dispose();
                        _downSamplePostProcess = null;
                    }

                    if (_downSampleWithFilerPostProcess != null && _downSampleWithFilerPostProcess.FilterType != ResolveFilter)
                    {
                        _downSampleWithFilerPostProcess.Dispose();
                        _downSampleWithFilerPostProcess = null;
                    }

                    if (_downSampleWithFilerPostProcess == null)
                    {
                        _downSampleWithFilerPostProcess = new DownSampleWithFilerPostProcess(ResolveFilter);

                        _downSampleWithFilerPostProcess.InitializeResources(renderingContext.DXDevice);
                    }

                    // The texture size is the current viewport, meaning the super-sampled size,
                    // and it is set again on every run.
                    _downSampleWithFilerPostProcess.TextureSize = new Vector2(renderingContext.CurrentViewport.Width, renderingContext.CurrentViewport.Height);
                    _downSampleWithFilerPostProcess.CenterPixelWeight = CenterPixelWeight;
                    _downSampleWithFilerPostProcess.TexelOffsetsScale = TexelOffsetsScale;

                    downSamplePostProcess = _downSampleWithFilerPostProcess;
                }


                // Setup context device states
                var contextStatesManager = renderingContext.ContextStatesManager;
                CommonStates commonStates = renderingContext.CommonStates;

                // States are reset before drawing, so states left by earlier steps do not affect
                // the full-screen pass. The blend is opaque and there is no depth test.
                contextStatesManager.RestoreDefaultStates(commonStates, true);
                contextStatesManager.Reset(true);

                contextStatesManager.BlendState = commonStates.Opaque;
                contextStatesManager.DepthStencilState = commonStates.DepthNone;

                contextStatesManager.PrimitiveTopology = PrimitiveTopology.TriangleList;
                contextStatesManager.SetRasterizerState(commonStates.DefaultRasterizerState, true);


                Texture2D destinationBuffer;
                Texture2DDescription destinationBufferDescription;
                RenderTargetView destinationRenderTargetView;

                if (DestinationBuffer != null)
                {
                    destinationBuffer = DestinationBuffer;
                    destinationBufferDescription = DestinationBufferDescription;
                    destinationRenderTargetView = DestinationRenderTargetView;
                }
                else
                {
                    destinationBuffer = renderingContext.FinalBackBuffer;
                    destinationBufferDescription = renderingContext.FinalBackBufferDescription;
                    destinationRenderTargetView = renderingContext.FinalRenderTargetView;
                }


                // Set viewport so that pixels are sampled to correct parts of finalRenderTargetView
                var viewport = new ViewportF(0, 0, destinationBufferDescription.Width, destinationBufferDescription.Height);

                renderingContext.DeviceContext.Rasterizer.SetViewport(viewport);

                // The sample count passed here is 1 because the destination is no longer
                // super-sampled.
                renderingContext.SetBackBuffer(destinationBuffer, destinationBufferDescription, destinationRenderTargetView, null, 1, true);


                // Sample from supersampled resource - this will resolve it to finalResourceView
                downSamplePostProcess.Render(renderingContext, srcShaderResourceView);

                // The SSAA view is unbound from slot 0, so a later step can bind that texture as a
                // render target without a read/write binding conflict.
                contextStatesManager.SetPixelShaderResource(null, 0);
            } // ResolveSupersampling
        }

        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.CompleteRenderTimeMs += stepExecutionTimeInMilliseconds;
        }


        /// <summary>
        /// The post processes are always disposed. In the disposing branch the custom destination
        /// is only dropped from this object, because it belongs to the caller, and the description
        /// is kept.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_downSamplePostProcess != null)
            {
                _downSamplePostProcess.Dispose();
                _downSamplePostProcess = null;
            }

            if (_downSampleWithFilerPostProcess != null)
            {
                _downSampleWithFilerPostProcess.Dispose();
                _downSampleWithFilerPostProcess = null;
            }

            if (disposing)
            {
                // Clear references to objects that the rendering must not Dispose
                DestinationBuffer = null;
                DestinationRenderTargetView = null;
            }
        }
    }
}
