using System;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Elvozo.DirectX.PostProcessing;

namespace Elvozo.DirectX
{
    /// <summary>
    /// PreparePostProcessingRenderingStep prepare post processing by setting back buffers and if needed creating additional back buffers used by post processing class.
    /// If dxScene.RenderPostProcessingRenderingStep is not null then this step will prepare all the required back buffers for post processing.
    /// In this step the rendering is first rendered to a back buffer. It will later be replaced by post process rendering back buffer.
    /// </summary>
    public sealed class PreparePostProcessingRenderingStep : RenderingStepBase
    {
        #region PostProcessingBuffer1

        /// <summary>
        /// Gets buffer where the PostProcessing result is rendered to. This buffer is also resolved.
        /// </summary>
        public Texture2D PostProcessingBuffer1
        {
            get { return _postProcessingBuffer1; }
            private set { _postProcessingBuffer1 = value; }
        }

        private Texture2D _postProcessingBuffer1;


        /// <summary>
        /// Gets PostProcessingBuffer1's Texture2D.Description
        /// </summary>
        public Texture2DDescription PostProcessingBufferDescription1
        {
            get { return _postProcessingBufferDescription1; }
            private set { _postProcessingBufferDescription1 = value; }
        }

        private Texture2DDescription _postProcessingBufferDescription1;


        /// <summary>
        /// Gets post processing RenderTargetView that is associated with PostProcessingBuffer1
        /// </summary>
        public RenderTargetView PostProcessingRenderTargetView1
        {
            get { return _postProcessingRenderTargetView1; }
            private set { _postProcessingRenderTargetView1 = value; }
        }

        private RenderTargetView _postProcessingRenderTargetView1;

        
        /// <summary>
        /// Gets post processing ShaderResourceView that is associated with PostProcessingBuffer1
        /// </summary>
        public ShaderResourceView PostProcessingShaderResourceView1
        {
            get { return _postProcessingShaderResourceView1; }
            private set { _postProcessingShaderResourceView1 = value; }
        }

        private ShaderResourceView _postProcessingShaderResourceView1;

        private bool _isPostProcessingBuffer2Owned;

        #endregion


        #region PostProcessingBuffer2

        /// <summary>
        /// Gets buffer where the PostProcessing result is rendered to. This buffer is also resolved.
        /// </summary>
        public Texture2D PostProcessingBuffer2
        {
            get { return _postProcessingBuffer2; }
            private set { _postProcessingBuffer2 = value; }
        }

        private Texture2D _postProcessingBuffer2;


        /// <summary>
        /// Gets PostProcessingBuffer2's Texture2D.Description
        /// </summary>
        public Texture2DDescription PostProcessingBufferDescription2
        {
            get { return _postProcessingBufferDescription2; }
            private set { _postProcessingBufferDescription2 = value; }
        }

        private Texture2DDescription _postProcessingBufferDescription2;


        /// <summary>
        /// Gets post processing RenderTargetView that is associated with PostProcessingBuffer2
        /// </summary>
        public RenderTargetView PostProcessingRenderTargetView2
        {
            get { return _postProcessingRenderTargetView2; }
            private set { _postProcessingRenderTargetView2 = value; }
        }

        private RenderTargetView _postProcessingRenderTargetView2;


        /// <summary>
        /// Gets post processing ShaderResourceView that is associated with PostProcessingBuffer2
        /// </summary>
        public ShaderResourceView PostProcessingShaderResourceView2
        {
            get { return _postProcessingShaderResourceView2; }
            private set { _postProcessingShaderResourceView2 = value; }
        }

        private ShaderResourceView _postProcessingShaderResourceView2;

        #endregion

        #region DestinationBackBuffer
        /// <summary>
        /// Gets a back buffer where the rendering with final post processing is rendered to
        /// </summary>
        public Texture2D DestinationBackBuffer
        {
            get { return _destinationBackBuffer; }
            private set { _destinationBackBuffer = value; }
        }

        private Texture2D _destinationBackBuffer;


        /// <summary>
        /// Gets back buffer description
        /// </summary>
        public Texture2DDescription DestinationBackBufferDescription
        {
            get { return _destinationBackBufferDescription; }
            private set { _destinationBackBufferDescription = value; }
        }

        private Texture2DDescription _destinationBackBufferDescription;


        /// <summary>
        /// Gets a RenderTargetView of the DestinationBackBuffer
        /// </summary>
        public RenderTargetView DestinationRenderTargetView
        {
            get { return _destinationRenderTargetView; }
            private set { _destinationRenderTargetView = value; }
        }

        private RenderTargetView _destinationRenderTargetView;
        #endregion

        /// <summary>
        /// Gets RenderPostProcessingRenderingStep that handles all the post processing.
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public RenderPostProcessingRenderingStep RenderPostProcessingRenderingStep
        {
            get { return _renderPostProcessingRenderingStep; }
            private set { _renderPostProcessingRenderingStep = value; }
        }

        private RenderPostProcessingRenderingStep _renderPostProcessingRenderingStep;

        /// <summary>
        /// PreparePostProcessingRenderingStep constructor
        /// </summary>
        /// <param name="renderPostProcessingRenderingStep">RenderPostProcessingRenderingStep that handles post processing</param>
        /// <param name="name">step name</param>
        /// <param name="description">step description</param>
        public PreparePostProcessingRenderingStep(RenderPostProcessingRenderingStep renderPostProcessingRenderingStep, string name, string description=null) : base(name, description)
        {
            if (renderPostProcessingRenderingStep == null) throw new ArgumentNullException("renderPostProcessingRenderingStep");
            RenderPostProcessingRenderingStep = renderPostProcessingRenderingStep;
        }


        /// <summary>
        /// SetCustomDestinationBackBuffer method sets a back buffer that will be used in the last post processing step (write to this back buffer instead of the DXScene.FinalBackBuffer).
        /// To remove custom destination back buffer pass null for the destinationBackBuffer parameter.
        /// </summary>
        /// <param name="destinationBackBuffer">destinationBackBuffer</param>
        /// <param name="destinationBackBufferDescription">destinationBackBufferDescription</param>
        /// <param name="destinationRenderTargetView">destinationRenderTargetView</param>
        /// <exception cref="System.ArgumentException">destinationRenderTargetView or destinationRenderTargetView</exception>
        public void SetCustomDestinationBackBuffer(Texture2D destinationBackBuffer, Texture2DDescription destinationBackBufferDescription, RenderTargetView destinationRenderTargetView)
        {
            if (destinationBackBuffer != null && destinationBackBuffer == null) throw new ArgumentException("destinationBackBuffer");
            if (destinationBackBuffer == null && destinationBackBuffer != null) throw new ArgumentException("destinationBackBuffer");

            DestinationBackBuffer            = destinationBackBuffer;
            DestinationBackBufferDescription = destinationBackBufferDescription;
            DestinationRenderTargetView      = destinationRenderTargetView;
        }

        /// <summary>
        /// See RenderingStepBase.OnRun for more info about this method.
        /// </summary>
        protected override void OnRun(RenderingContext renderingContext)
        {
            // Get rendering context properties
            var postProcessingStep  = RenderPostProcessingRenderingStep;
            // A null PostProcesses list counts as zero post processes, so the step then only frees
            // buffers and returns.
            var postProcesses       = postProcessingStep.PostProcesses;
            int postProcessesCount  = (postProcesses != null) ? postProcesses.Count : 0;

            // With no post processes both intermediate buffers are released each frame, so they
            // hold no GPU memory while post processing is turned off.
            if (postProcessesCount == 0)
            {
                // There are not post processing to execute
                if (PostProcessingBuffer1 != null)
                    FreeResourcesForFirstPostProcessingBuffer();

                if (PostProcessingBuffer2 != null)
                    FreeResourcesForSecondPostProcessingBuffer();

                return;
            }

            // Everything below runs only when at least one post process is registered.
            var deviceContext   = renderingContext.DeviceContext;

            var device          = renderingContext.DXScene.Device;

            var currentBackBuffer             = renderingContext.CurrentBackBuffer;
            var currentBackBufferDescription  = renderingContext.CurrentBackBufferDescription;

            // Check if Post processing buffer 1 is already initialized and is the same size as the current back buffer
            var buffer1Description = PostProcessingBufferDescription1;
            // The buffers are compared only by width, height and format. A change in any of them
            // (for example after a resize) frees both buffers, and they are then recreated below
            // from the new back buffer description.
            if (PostProcessingBuffer1 != null)
            {
                if (buffer1Description.Width  != currentBackBufferDescription.Width ||
                    buffer1Description.Height != currentBackBufferDescription.Height ||
                    buffer1Description.Format != currentBackBufferDescription.Format)
                {
                    // PostPocessingBuffer1 is not valid.
                    FreeResourcesForPostProcessingBuffers();
                }
            }

            // Buffers are rebuilt when buffer 1 is missing, or when two or more passes need buffer
            // 2 and it does not exist yet. An existing buffer 1 of the right size is kept as it
            // is.
            if (PostProcessingBuffer1 == null || (PostProcessingBuffer2 == null && postProcessesCount > 1))
            {
                // We need to re create texture1 and optionally texture2 for post processing

                buffer1Description = currentBackBufferDescription;
                // Each buffer must be both a render target (a pass writes to it) and a shader
                // resource (the next pass samples it), so both bind flags are needed.
                buffer1Description.BindFlags        = BindFlags.RenderTarget | BindFlags.ShaderResource;
                // Multisampling is dropped because a multisampled back buffer is resolved into
                // these buffers, not copied. The resolve needs a single-sample destination.
                buffer1Description.SampleDescription = DXDevice.NoMultisamplingSampleDescription;

                // ShaderResourceView will be very similar to RenderTargetView but with different ViewDimension
                var srvDescription = new ShaderResourceViewDescription
                                     {
                                         Format        = buffer1Description.Format,
                                         Dimension     = ShaderResourceViewDimension.Texture2D,
                                         Texture2D     = {
                                                             MipLevels        = 1,
                                                             MostDetailedMip  = 0,
                                                         }
                                     };

                // buffer2Description is the same as buffer1Description
                // Create or update texture1 resources
                if (PostProcessingBuffer1 == null)
                {
                    // PostProcessingBuffer1 is null - not yet configured
                    PostProcessingBuffer1                   = new Texture2D(device, buffer1Description);
                    // The stored description is what the size and format check above compares
                    // against on the next frame.
                    PostProcessingBufferDescription1        = buffer1Description;

                    PostProcessingShaderResourceView1 = new ShaderResourceView(device, PostProcessingBuffer1, srvDescription);
                    PostProcessingRenderTargetView1   = new RenderTargetView(device, PostProcessingBuffer1);

                    // Debug names are only set on a debug device, so release devices skip the
                    // extra calls.
                    if (renderingContext.DXDevice.IsDebugDevice)
                    {
                        PostProcessingBuffer1.DebugName            = "PostProcessingBuffer1";
                        PostProcessingShaderResourceView1.DebugName = "PostProcessingShaderResourceView1";
                        PostProcessingRenderTargetView1.DebugName   = "PostProcessingRenderTargetView1";
                    }
                }

                // Also create or update texture2 resources - if needed
                if (postProcessesCount > 1)
                {
                    // Buffer 2 is needed only when there are at least two passes, so that the
                    // passes can alternate between the two buffers.
                    if (PostProcessingBuffer2 == null)
                    {
                        // Check if current back buffer has required flags:
                        if ((currentBackBufferDescription.BindFlags & BindFlags.ShaderResource) != 0)
                        {
                            // Reuse current back buffer 
                            // Note that after second RenderPostProcessing step is executed buffer2 will be again replaced with PostProcessingBuffer2
                            PostProcessingBuffer2                    = renderingContext.CurrentBackBuffer;
                            PostProcessingBufferDescription2         = renderingContext.CurrentBackBufferDescription;
                            PostProcessingRenderTargetView2          = renderingContext.CurrentRenderTargetView;
                            PostProcessingShaderResourceView2 = new ShaderResourceView(device, currentBackBuffer, srvDescription);

                            // False marks buffer 2 as borrowed, so the free method will not
                            // dispose the texture or its render target view.
                            _isPostProcessingBuffer2Owned     = false; // We do not own this resource

                            if (renderingContext.DXDevice.IsDebugDevice)
                            {
                                PostProcessingShaderResourceView2.DebugName = "PostProcessingShaderResourceView2";
                            }
                        }
                        else
                        {
                            // Create a new post processing buffer 2 (buffer2Description is the same as buffer1Description)
                            PostProcessingBuffer2           = new Texture2D(device, buffer1Description);
                            PostProcessingBufferDescription2 = buffer1Description;

                            PostProcessingShaderResourceView2 = new ShaderResourceView(device, PostProcessingBuffer2, srvDescription);
                            PostProcessingRenderTargetView2 = new RenderTargetView(device, PostProcessingBuffer2);

                            // True marks buffer 2 as owned by this step. It also tells the
                            // even-count branch below that the rendered image must be copied into
                            // buffer 2.
                            _isPostProcessingBuffer2Owned = true; // We need to dispose this texture when we clear it

                            if (renderingContext.DXDevice.IsDebugDevice)
                            {
                                PostProcessingBuffer2.DebugName            = "PostProcessingBuffer2";
                                PostProcessingShaderResourceView2.DebugName = "PostProcessingShaderResourceView2";
                                PostProcessingRenderTargetView2.DebugName   = "PostProcessingRenderTargetView2";
                            }
                        }
                    }
                }
                else
                {
                    // It should not be needed - but in case we still clear it - so we always have valid data
                    FreeResourcesForSecondPostProcessingBuffer();
                }
            }
            else if (postProcessesCount < 2 && _isPostProcessingBuffer2Owned)
            {
                // This means that PostProcessingBuffer1 is still valid but PostProcessingBuffer2 was created and we need it anymore.
                FreeResourcesForSecondPostProcessingBuffer();
            }




            // A sample count above 1 means the back buffer must be resolved into a single-sample
            // buffer, because CopyResource needs matching sample counts.
            var backBufferMultisampling = (renderingContext.CurrentBackBufferDescription.SampleDescription.Count > 1);

            // Write to the renderingContext.DestinationBackBuffer, .DestinationBackBufferDescription and .destinationRenderTargetView
            Texture2D destinationBackBuffer;
            Texture2DDescription destinationBackBufferDescription;
            RenderTargetView destinationRenderTargetView;

            // A custom destination set by SetCustomDestinationBackBuffer takes priority over the
            // scene's final back buffer.
            if (this.DestinationBackBuffer != null)
            {
                destinationBackBuffer            = DestinationBackBuffer;
                destinationBackBufferDescription = DestinationBackBufferDescription;
                destinationRenderTargetView      = DestinationRenderTargetView;
            }
            else
            {
                destinationBackBuffer            = renderingContext.FinalBackBuffer;
                destinationBackBufferDescription = renderingContext.FinalBackBufferDescription;
                destinationRenderTargetView      = renderingContext.FinalRenderTargetView;
            }

            // Depending on the number of post process steps, we need to:
            // 1) Copy the current back buffer (which contains the results of the rendering) to PostProcessingBuffer1 or PostProcessingBuffer2 and then call RenderPostProcessingRenderingStep.InitializeResourcesForSinglePostProcess or .InitializeResourcesForMultiplePostProcesses
            // 2) Second step writes to final back buffer - so we do not need to do anything

            if (postProcessesCount == 1)
            {
                // One render pass - write it to the PostProcessingBuffer1

                if (backBufferMultisampling)
                    deviceContext.ResolveSubresource(renderingContext.CurrentBackBuffer, 0, PostProcessingBuffer1, 0, DXDevice.StandardBufferFormat);
                else
                    deviceContext.CopyResource(renderingContext.CurrentBackBuffer, PostProcessingBuffer1);

                // With one pass, buffer 1 is read and the result goes straight to the destination,
                // so buffer 2 is never used.
                RenderPostProcessingRenderingStep.InitializeResourcesForSinglePostProcess(PostProcessingShaderResourceView1,
                                                                                          destinationBackBuffer,
                                                                                          destinationBackBufferDescription,
                                                                                          destinationRenderTargetView,
                                                                                          1);
            }
            else if (postProcessesCount > 1)
            {
                // More than 1 render passes:
                if (postProcessesCount % 2 == 0)
                {
                    // Even number of post processes - end with buffer 1:
                    if (backBufferMultisampling)
                        deviceContext.ResolveSubresource(renderingContext.CurrentBackBuffer, 0, PostProcessingBuffer2, 0, DXDevice.StandardBufferFormat);
                    else if (_isPostProcessingBuffer2Owned) // if this is true then buffer2 was executed by us and it is not just the currentBackBuffer
                        deviceContext.CopyResource(renderingContext.CurrentBackBuffer, PostProcessingBuffer2);


                    // Source, intermediate and destination are passed in the order they are used,
                    // with buffer 2 as the first source for an even count.
                    RenderPostProcessingRenderingStep.InitializeResourcesForMultiplePostProcesses(
                        PostProcessingBuffer2, 
                        PostProcessingBufferDescription2, 
                        PostProcessingRenderTargetView2, 
                        PostProcessingShaderResourceView2,

                        PostProcessingBuffer1, 
                        PostProcessingBufferDescription1, 
                        PostProcessingRenderTargetView1, 
                        PostProcessingShaderResourceView1,

                        destinationBackBuffer, 
                        destinationBackBufferDescription, 
                        destinationRenderTargetView,
                        1);
                }
                else
                {
                    // Odd number of post processes - start with buffer 1:
                    if (backBufferMultisampling)
                        deviceContext.ResolveSubresource(renderingContext.CurrentBackBuffer, 0, PostProcessingBuffer1, 0, DXDevice.StandardBufferFormat);
                    else
                        deviceContext.CopyResource(renderingContext.CurrentBackBuffer, PostProcessingBuffer1);
            
                    // With an odd count, buffer 1 is the first source and buffer 2 is the
                    // intermediate.
                    RenderPostProcessingRenderingStep.InitializeResourcesForMultiplePostProcesses(
                        PostProcessingBuffer1, 
                        PostProcessingBufferDescription1, 
                        PostProcessingRenderTargetView1, 
                        PostProcessingShaderResourceView1,

                        PostProcessingBuffer2, 
                        PostProcessingBufferDescription2, 
                        PostProcessingRenderTargetView2, 
                        PostProcessingShaderResourceView2,

                        destinationBackBuffer, 
                        destinationBackBufferDescription, 
                        destinationRenderTargetView,
                        1);
                }
            }
        }

        /// <summary>
        /// See RenderingStep.SaveExecutionTimeStatistics for more info about this method.
        /// </summary>
        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.PostProcessingRenderTimeMs += stepExecutionTimeInMilliseconds;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally releases the managed resources.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            try
            {
                // Resources are freed only on an explicit Dispose. The finally block makes sure
                // the base class is always disposed, even if freeing fails.
                if (isDisposing)
                {
                    FreeResourcesForPostProcessingBuffers();
                }
            }
            finally
            {
                base.Dispose(isDisposing);
            }
        }

        /// <summary>
        /// FreeResourcesForPostProcessingBuffers method releases all Post Process Bufffers resources
        /// </summary>
        private void FreeResourcesForPostProcessingBuffers()
        {
            FreeResourcesForFirstPostProcessingBuffer();
            FreeResourcesForSecondPostProcessingBuffer();
        }

        private void FreeResourcesForFirstPostProcessingBuffer()
        {
            // Back buffers held by the post-processing step are cleared first, so it keeps no
            // references to views that are about to be disposed.
            if (RenderPostProcessingRenderingStep != null)
                RenderPostProcessingRenderingStep.ClearBackBuffers(); // Clear any back buffer that reference post processing buffers

            // Views are disposed before the texture they were created from.
            if (PostProcessingShaderResourceView1 != null)
            {
                PostProcessingShaderResourceView1.Dispose();
                PostProcessingShaderResourceView1 = null;
            }

            if (PostProcessingRenderTargetView1 != null)
            {
                PostProcessingRenderTargetView1.Dispose();
                PostProcessingRenderTargetView1 = null;
            }

            if (PostProcessingBuffer1 != null)
            {
                PostProcessingBuffer1.Dispose();
                PostProcessingBuffer1 = null;
            }

            // Clear descriptions
            PostProcessingBufferDescription1 = new Texture2DDescription();
        }

        private void FreeResourcesForSecondPostProcessingBuffer()
        {
            if (RenderPostProcessingRenderingStep != null)
                RenderPostProcessingRenderingStep.ClearBackBuffers(); // Clear any back buffer that reference post processing buffers

            // The shader resource view of buffer 2 is always created by this step, so it is
            // disposed even when the texture is borrowed.
            if (PostProcessingShaderResourceView2 != null)
            {
                PostProcessingShaderResourceView2.Dispose();
                PostProcessingShaderResourceView2 = null;
            }

            if (PostProcessingRenderTargetView2 != null)
            {
                // A borrowed render target view belongs to the rendering context. It is only
                // dereferenced here, not disposed.
                if (_isPostProcessingBuffer2Owned)
                    PostProcessingRenderTargetView2.Dispose();

                PostProcessingRenderTargetView2 = null;
            }

            if (PostProcessingBuffer2 != null)
            {
                if (_isPostProcessingBuffer2Owned)
                    PostProcessingBuffer2.Dispose();

                PostProcessingBuffer2 = null;
            }

            // Clear descriptions
            PostProcessingBufferDescription2  = new Texture2DDescription();
            // Reset to not-owned, so a later borrowed buffer 2 is never disposed by mistake.
            _isPostProcessingBuffer2Owned     = false;
        }
    }
}
