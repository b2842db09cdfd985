using System;
using System.Collections.Generic;
using Elvozo.DirectX.PostProcessing;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Texture2D = SharpDX.Direct3D11.Texture2D;
using Resource = SharpDX.Direct3D11.Resource;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Post-processing steps allow us to render a post-processing result from previous render steps into the current render target.
    /// <para>
    /// The post processing is executed on every frame (Render method is called on every frame).
    /// </para>
    /// <para>
    /// The PostProcesses property contains a collection of post-processing steps that should be executed. Post-processing steps are executed in order as they are in the collection.
    /// </para>
    /// <para>
    /// The processed output of previous post-processing step is passed as a texture (ShaderResourceView) to next post-processing step.
    /// <br/>
    /// This means that post-processing step can not modify the current back-buffer (because it is read-only) and render the post processed results into a new back-buffer.
    /// <br/>
    /// To effectively handle this video memory swapping, two back-buffers should be used when multiple post-processing steps should be executed.
    /// </para>
    /// <para>
    /// Let's view the following scenario with a single post-processing step:
    /// - The current back-buffer for rendering scene is the standard back-buffer (the one that is rendered to screen through swap chain) and is called ScreenBackBuffer
    /// - First render step (the one before current RenderPostProcessingRenderingStep) created a new back-buffer and rendered the scene (without post-processing) into this back buffer.
    ///   For that step and all previous steps, this back-buffer was the current back-buffer. We call this new back-buffer GeometryBackBuffer
    /// - Then current RenderPostProcessingRenderingStep (with just one post-processing step) must read the texture with rendered scene from the GeometryBackBuffer (which is no longer the current back buffer) and pass it to sampler in the pixel shader of the post-processing step.
    /// - Now we can use the ScreenBackBuffer as the render target and during the pixel shader we can access the output from the GeometryBackBuffer and creates the post-processed output which is written to DestinationRenderTargetView
    /// </para>
    /// <para>
    /// In the above example, only a single post-processing is executed and that means that only SourceShaderResourceView, DestinationBackBuffer and DestinationRenderTargetView are used (the other AdditionalBackBuffer, AdditionalRenderTargetView and AdditionalShaderResourceView are null)
    /// </para>
    /// <para>
    /// When we have multiple post-processing steps, to swap the back-buffers, we need an additional back-buffer in addition to SourceBackBuffer and DestinationBackBuffer:
    /// <para>The SourceBackBuffer is the back-buffer that we read and it is used with SourceShaderResourceView</para>
    /// <para>The DestinationBackBuffer is the back-buffer that we write to and it is used with DestinationRenderTargetView</para>
    /// There is also an AdditionalBackBuffer with its additionalRenderTargetView and additionalShaderResourceView that must be initialized.
    /// <para>
    /// On first post-processing step, the SourceBackBuffer is used as a source and a pixel shader reads the result from it and sends the post-processed result to the AdditionalBackBuffer.
    /// </para>
    /// <para>
    /// When then second post-process step is executed, the source back-buffer is directed from SourceBackBuffer to AdditionalBackBuffer and destination back-buffer is set from AdditionalBackBuffer to SourceBackBuffer
    /// We can now read the result from first post-processing step that is in AdditionalBackBuffer and send the second post-process step output to the SourceBackBuffer.
    /// </para>
    /// Then when third post-processing step should be executed, we set the source back-buffer back to SourceBackBuffer and destination back-buffer to AdditionalBackBuffer.
    /// The last post-processing step is always output to DestinationBackBuffer
    /// </para>
    /// </summary>
    public class RenderPostProcessingRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// SourceBackBuffer
        /// </summary>
        public Texture2D SourceBackBuffer { get; private set; }

        /// <summary>
        /// SourceBackBufferDescription
        /// </summary>
        public Texture2DDescription SourceBackBufferDescription { get; private set; }

        /// <summary>
        /// SourceRenderTargetView
        /// </summary>
        public RenderTargetView SourceRenderTargetView { get; private set; }

        /// <summary>
        /// SourceShaderResourceView
        /// </summary>
        public ShaderResourceView SourceShaderResourceView { get; private set; }


        /// <summary>
        /// AdditionalBackBuffer
        /// </summary>
        public Texture2D AdditionalBackBuffer { get; private set; }

        /// <summary>
        /// AdditionalBackBufferDescription
        /// </summary>
        public Texture2DDescription AdditionalBackBufferDescription { get; private set; }

        /// <summary>
        /// AdditionalRenderTargetView
        /// </summary>
        public RenderTargetView AdditionalRenderTargetView { get; private set; }

        /// <summary>
        /// AdditionalShaderResourceView
        /// </summary>
        public ShaderResourceView AdditionalShaderResourceView { get; private set; }


        /// <summary>
        /// DestinationBackBuffer
        /// </summary>
        public Texture2D DestinationBackBuffer { get; private set; }

        /// <summary>
        /// DestinationBackBufferDescription
        /// </summary>
        public Texture2DDescription DestinationBackBufferDescription { get; private set; }

        /// <summary>
        /// DestinationRenderTargetView
        /// </summary>
        public RenderTargetView DestinationRenderTargetView { get; private set; }


        /// <summary>
        /// SuperSamplingCount
        /// </summary>
        public int SuperSamplingCount { get; private set; }

        /// <summary>
        /// PostProcesses
        /// </summary>
        public IList<PostProcessBase> PostProcesses { get; set; }

        /// <summary>
        /// If RestoreOriginalRenderTargets is set to true, then SetBackBuffer is called at the end of execution with the original render target.
        /// <para>
        /// When RestoreOriginalRenderTargets is true, after the post-processing is executed, the correct back-buffer is selected as the current render target and this does not need to be set by another RenderTargetRenderingStep
        /// </para>
        /// </summary>
        public bool RestoreOriginalRenderTargets { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Render step name</param>
        /// <param name="description">Optional description</param>
        public RenderPostProcessingRenderingStep(string name, string description = null)
            : base(name, description)
        {
            PostProcesses = new List<PostProcessBase>();
            SuperSamplingCount = 1;
        }

        /// <summary>
        /// Constructor that initializes PostProcesses property
        /// </summary>
        /// <param name="name">Render step name</param>
        /// <param name="postProcesses">list of post-processing steps</param>
        /// <param name="description">Optional description</param>
        public RenderPostProcessingRenderingStep(string name, IList<PostProcessBase> postProcesses, string description = null)
            : base(name, description)
        {
            // The list is stored by reference, so later changes by the caller to the list affect
            // which processes run.
            PostProcesses = postProcesses;
            SuperSamplingCount = 1;
        }

        /// <summary>
        /// Initializes SourceShaderResourceView, DestinationBackBuffer, DestinationBackBufferDescription and DestinationRenderTargetView for the case when only one post-processing step is executed (otherwise AdditionalBackBuffer should also be set).
        /// </summary>
        /// <param name="sourceShaderResourceView">read-only shader resource view containing the output from previous rendering steps</param>
        /// <param name="destinationBackBuffer">destination back buffer that should be set as render target for this post-processing step</param>
        /// <param name="destinationBackBufferDescription">description for destination back buffer</param>
        /// <param name="destinationRenderTargetView">destination render target view that should be set as render target for this post-processing step</param>
        /// <param name="superSamplingCount">super-sampling count</param>
        public void InitializeResourcesForSinglePostProcess(ShaderResourceView sourceShaderResourceView, Texture2D destinationBackBuffer, Texture2DDescription destinationBackBufferDescription, RenderTargetView destinationRenderTargetView, int superSamplingCount = 1)
        {
            if (sourceShaderResourceView == null)
                throw new ArgumentNullException("sourceShaderResourceView");
            if (destinationBackBuffer == null)
                throw new ArgumentNullException("destinationBackBuffer");
            if (destinationRenderTargetView == null)
                throw new ArgumentNullException("destinationRenderTargetView");

            // Clearing first drops any references kept from an earlier multi-process
            // initialization. This leaves AdditionalBackBuffer null, which makes
            // RenderMultipleProcesses throw.
            ClearBackBuffers();

            SourceShaderResourceView  = sourceShaderResourceView;
            DestinationBackBuffer               = destinationBackBuffer;
            DestinationBackBufferDescription    = destinationBackBufferDescription;
            DestinationRenderTargetView         = destinationRenderTargetView;

            SuperSamplingCount = superSamplingCount;
        }

        /// <summary>
        /// Initializes multiple back-buffers (description, render target and shader resource).
        /// <para>
        /// During the execution an each odd post-process step writes output to sourceRenderTargetView and reads input from additionalShaderResourceView.
        /// <br/>
        /// An each even post-process step reads the input from sourceShaderResourceView and writes output to additionalRenderTargetView.
        /// <br/>
        /// The last post-process step writes output to destinationRenderTargetView.
        /// </para>
        /// </summary>
        /// <param name="sourceBackBuffer">source back-buffer</param>
        /// <param name="sourceBackBufferDescription">source back-buffer description</param>
        /// <param name="sourceRenderTargetView">source render target</param>
        /// <param name="sourceShaderResourceView">read-only shader resource view containing the output from previous rendering steps</param>
        /// <param name="additionalBackBuffer">additional back-buffer</param>
        /// <param name="additionalBackBufferDescription">additional back-buffer description</param>
        /// <param name="additionalRenderTargetView">additional render target view</param>
        /// <param name="additionalShaderResourceView">additional shader resource view</param>
        /// <param name="destinationBackBuffer">destination back-buffer</param>
        /// <param name="destinationBackBufferDescription">destination back-buffer description</param>
        /// <param name="destinationRenderTargetView">destination render target</param>
        /// <param name="superSamplingCount">super-sampling count</param>
        public void InitializeResourcesForMultiplePostProcesses(
            Texture2D sourceBackBuffer, Texture2DDescription sourceBackBufferDescription, RenderTargetView sourceRenderTargetView, ShaderResourceView sourceShaderResourceView,
            Texture2D additionalBackBuffer, Texture2DDescription additionalBackBufferDescription, RenderTargetView additionalRenderTargetView, ShaderResourceView additionalShaderResourceView,
            Texture2D destinationBackBuffer, Texture2DDescription destinationBackBufferDescription, RenderTargetView destinationRenderTargetView, int superSamplingCount = 1)
        {
            if (sourceBackBuffer == null)
                throw new ArgumentNullException("sourceBackBuffer");
            if (sourceRenderTargetView == null)
                throw new ArgumentNullException("sourceRenderTargetView");
            if (sourceShaderResourceView == null)
                throw new ArgumentNullException("sourceShaderResourceView");

            if (additionalBackBuffer == null)
                throw new ArgumentNullException("additionalBackBuffer");
            if (additionalRenderTargetView == null)
                throw new ArgumentNullException("additionalRenderTargetView");
            if (additionalShaderResourceView == null)
                throw new ArgumentNullException("additionalShaderResourceView");

            if (destinationBackBuffer == null)
                throw new ArgumentNullException("destinationBackBuffer");
            if (destinationRenderTargetView == null)
                throw new ArgumentNullException("destinationRenderTargetView");

            // This method does not call ClearBackBuffers. Every field is overwritten, so no
            // earlier reference remains.
            SourceBackBuffer = sourceBackBuffer;
            SourceBackBufferDescription = sourceBackBufferDescription;
            SourceRenderTargetView = sourceRenderTargetView;
            SourceShaderResourceView = sourceShaderResourceView;

            AdditionalBackBuffer = additionalBackBuffer;
            AdditionalBackBufferDescription = additionalBackBufferDescription;
            AdditionalRenderTargetView = additionalRenderTargetView;
            AdditionalShaderResourceView = additionalShaderResourceView;

            DestinationBackBuffer               = destinationBackBuffer;
            DestinationBackBufferDescription    = destinationBackBufferDescription;
            DestinationRenderTargetView         = destinationRenderTargetView;

            SuperSamplingCount = superSamplingCount;
        }


        /// <summary>
        /// Cleans references to back-buffers and related resources.
        /// </summary>
        public void ClearBackBuffers()
        {
            SourceBackBuffer = null;
            // Only references are dropped here. The textures and views are not disposed because
            // they are owned by the caller that passed them in.
            SourceBackBufferDescription = default(Texture2DDescription);
            SourceRenderTargetView = null;
            SourceShaderResourceView = null;
    

            AdditionalBackBuffer = null;
            // SourceBackBufferDescription was just reset, so this also assigns the default
            // description.
            AdditionalBackBufferDescription = SourceBackBufferDescription;
            AdditionalRenderTargetView = null;
            AdditionalShaderResourceView = null;


            DestinationBackBuffer = null;
            DestinationBackBufferDescription = SourceBackBufferDescription;
            DestinationRenderTargetView = null;
        }


        /// <summary>
        /// OnInitializeResources is called by DXScene when a rendering step needs to initialize its resourced (usualy called when the dxScene.Device changes)
        /// <para>
        /// This method will also initialize all resources of the PostProcesses.
        /// </para>
        /// </summary>
        /// <param name="dxScene"></param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            base.OnInitializeResources(dxScene);

            if (PostProcesses == null)
                return;

            // Null entries are skipped, and processes that are already initialized are not
            // initialized again. This lets the same process instance be shared between steps.
            for (int i = 0; i < PostProcesses.Count; i++)
            {
                var postProcess = PostProcesses[i];
                if (postProcess != null && !postProcess.IsInitialized)
                    postProcess.InitializeResources(dxScene.DXDevice);
            }
        }

        /// <summary>
        /// Executes all post-processing steps.
        /// </summary>
        /// <param name="renderingContext">Rendering Context</param>
        protected override void OnRun(RenderingContext renderingContext)
        {
            // With no processes the step does nothing, and the render target and states are left
            // untouched.
            if (PostProcesses == null || PostProcesses.Count == 0)
                return;

            // SourceShaderResourceView is set by both initializers and cleared by
            // ClearBackBuffers. A null value means neither initializer has run since the last
            // clear.
            if (SourceShaderResourceView == null)
                throw new NullReferenceException("RenderPostProcessingRenderingStep must be initialized before it can be executed");

            // Save current render states
            var currentBackBuffer               = renderingContext.CurrentBackBuffer;
            var currentBackBufferDescription    = renderingContext.CurrentBackBufferDescription;
            var currentRenderTargetView         = renderingContext.CurrentRenderTargetView;
            var currentDepthStencilView         = renderingContext.CurrentDepthStencilView;
            var currentSupersamplingCount       = renderingContext.CurrentSupersamplingCount;

            var contextStatesManager = renderingContext.ContextStatesManager;
            var commonStates         = renderingContext.CommonStates;

            // Reset states
            contextStatesManager.RestoreDefaultStates(commonStates, true);
            contextStatesManager.Reset(true);
            contextStatesManager.BlendState = commonStates.DefaultBlendState;
            contextStatesManager.DepthStencilState = commonStates.DefaultOpaqueDepthStencilState;
            contextStatesManager.SetRasterizerState(commonStates.DefaultRasterizerState, true);

            contextStatesManager.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;

            if (PostProcesses.Count == 1)
            {
                // When only single post-process is in the PostProcesses collection, then InitializeResourcesForSinglePostProcess method can be called
                // and all back-buffers are already correctly initialized. In this case we just need to call a Render 

                // Set back-buffer from DestinationBackBuffer/DestinationBackBufferDescription/DestinationRenderTargetView
                RenderSingleProcess(renderingContext);
            }
            else
                if (PostProcesses.Count > 1)
                {
                    // Swap back-buffers if more than one post processing should be executed
                    RenderMultipleProcesses(renderingContext);
                }

            // The last input view may still be bound to slot 0. It must be unbound before the
            // original buffer is set or copied to.
            contextStatesManager.SetPixelShaderResource(null, 0);

            if (RestoreOriginalRenderTargets)
            {
                // The one issue that could arise is that the previous step set the multisampled source buffer and now the currentBackBufferViewport has the non-multisampled target
                // In this case we need to set the back-buffer differently

                // Now change the states back to the state to the start of this RenderingStep
                if (DestinationBackBufferDescription.SampleDescription.Count == currentBackBufferDescription.SampleDescription.Count)
                {
                    // This is the default case - first we need to copy the current back buffer resource back to the original back buffer
                    // because the post processing step could not use it to render (the source and the destination is the same in case of swapping buffers)

                    if (renderingContext.CurrentBackBuffer != currentBackBuffer)
                    {
                        // Only copy the resource when it changed
                        renderingContext.DeviceContext.CopyResource(renderingContext.CurrentBackBuffer, currentBackBuffer);
                    }

                    // The original render targets are bound again, so later rendering goes to the original back buffer.
                    renderingContext.SetBackBuffer(currentBackBuffer, currentBackBufferDescription, currentRenderTargetView, currentDepthStencilView,
                        currentSupersamplingCount: currentSupersamplingCount, bindNewRenderTargetsToDeviceContext: true);
                }
                else
                {
                    // In this case, the post processing step moved the actual back buffer from multisampled texture to non-multisampled texture (or the vice versa) so we need to copy the actual back buffer

                    // First set it to the resource that is needed in the original back buffer (without a depth stencil view)
                    renderingContext.SetBackBuffer(currentBackBuffer, currentBackBufferDescription, currentRenderTargetView, depthStencilView: null, currentSupersamplingCount: currentSupersamplingCount,
                        bindNewRenderTargetsToDeviceContext: true);


                    var resourceViewDescription = new ShaderResourceViewDescription();
                    resourceViewDescription.Format = DestinationBackBufferDescription.Format;
                    resourceViewDescription.Dimension = ShaderResourceViewDimension.Texture2D;
                    resourceViewDescription.Texture2D = new ShaderResourceViewDescription.Texture2DResource()
                    {
                        MipLevels = 1,
                        MostDetailedMip = 0
                    };

                    // Copy its resource to the ShaderResourceView
                    bool bindFlagsHasBeenReset = false;

                    Texture2DDescription multisampledTextureDescription;
                    Texture2D nonMultiSampledResource, multisampledResource;

                    // A shader resource view needs the ShaderResource bind flag and, as a Texture2D view,
                    // a texture that is not multisampled. If the destination lacks the flag or is
                    // multisampled, its content is copied (or resolved) into a temporary non-multisampled
                    // texture of the same size created with that flag. That temporary is disposed after drawing.
                    if ((DestinationBackBufferDescription.BindFlags & BindFlags.ShaderResource) == 0 || DestinationBackBufferDescription.SampleDescription.Count > 1)
                    {
                        multisampledTextureDescription = renderingContext.DXDevice.CreateTexture2DDescription(
                            width:          DestinationBackBufferDescription.Width,
                            height:         DestinationBackBufferDescription.Height,
                            sampleDescription: DXDevice.NoMultisamplingSampleDescription,
                            createRenderTarget: true, createAsShared: false, createAsCPUReadTexture: false, isShaderResource: true, format: DestinationBackBufferDescription.Format);

                        nonMultiSampledResource = renderingContext.DXDevice.CreateTexture2D(multisampledTextureDescription);

                        if (DestinationBackBufferDescription.SampleDescription.Count > 1)
                            renderingContext.DeviceContext.ResolveSubresource(DestinationBackBuffer, 0, nonMultiSampledResource, 0, DestinationBackBufferDescription.Format);
                        else
                            renderingContext.DeviceContext.CopyResource(DestinationBackBuffer, nonMultiSampledResource);
                        multisampledResource = nonMultiSampledResource;

                        bindFlagsHasBeenReset = true;
                    }
                    else
                    {
                        multisampledResource = DestinationBackBuffer;
                    }

                    // This view is created and disposed on every frame that takes this branch.
                    var backBufferShaderResourceView = new ShaderResourceView(renderingContext.DXDevice.Device, multisampledResource, resourceViewDescription);

                    // The viewport (0, 0, 1, 1) is given in relative units, so it covers the whole
                    // target.
                    RenderTextureRenderingStep.RenderTexture(renderingContext, backBufferShaderResourceView, new ViewportF(0, 0, 1, 1));

                    backBufferShaderResourceView.Dispose();

                    if (bindFlagsHasBeenReset)
                        multisampledResource.Dispose();

                    // Rebinding with the saved depth-stencil view returns the context to its state
                    // at the start of the step.
                    renderingContext.SetBackBuffer(currentBackBuffer, currentBackBufferDescription, currentRenderTargetView, currentDepthStencilView, currentSupersamplingCount: currentSupersamplingCount,
                        bindNewRenderTargetsToDeviceContext: true);
                }
            }
        }


        private void RenderSingleProcess(RenderingContext renderingContext)
        {
            // There is no depth buffer here. As in the multi-process path, the destination is set with the stored SuperSamplingCount.
            renderingContext.SetBackBuffer(DestinationBackBuffer, DestinationBackBufferDescription, DestinationRenderTargetView, depthStencilView: null, currentSupersamplingCount: SuperSamplingCount, bindNewRenderTargetsToDeviceContext: true);
            PostProcesses[0].Render(renderingContext, SourceShaderResourceView);

            // This unbinds the source view so that later steps can use that texture as a render
            // target.
            renderingContext.ContextStatesManager.SetPixelShaderResource(null, 0);
        }

        private void RenderMultipleProcesses(RenderingContext renderingContext)
        {
            // A non-null AdditionalBackBuffer is the only sign that multi-buffer initialization
            // was done. ClearBackBuffers, run by the single-process initializer, nulls it again.
            if (AdditionalBackBuffer == null)
                throw new Exception("Before multiple post process are rendered the InitializeResourcesForMultiplePostProcesses must be called.");

            var contextStatesManager = renderingContext.ContextStatesManager;

            // The first pass reads the output of earlier rendering steps.
            ShaderResourceView currentShaderResourceView = SourceShaderResourceView;
            
            // Set back to additional back-buffer
            renderingContext.SetBackBuffer(AdditionalBackBuffer, AdditionalBackBufferDescription, AdditionalRenderTargetView, null, SuperSamplingCount, bindNewRenderTargetsToDeviceContext: true);

            // Every process except the last alternates between the two swap buffers. The first
            // writes to the additional buffer, the second to the source buffer, and so on. With
            // three processes: step 0 reads Source and writes Additional, then step 1 reads
            // Additional and writes Source. The last process is rendered after the loop into the
            // destination.
            for (int i = 0; i < PostProcesses.Count - 1; i++)
            {
                // Render the post process - input comes from the currentShaderResourceView and output goes to current back-buffer (set through renderingContext)
                PostProcesses[i].Render(renderingContext, currentShaderResourceView);


                // Now set back-buffers for next post processing step
                if (renderingContext.CurrentRenderTargetView == SourceRenderTargetView)
                {
                    currentShaderResourceView = SourceShaderResourceView;
                    renderingContext.SetBackBuffer(AdditionalBackBuffer, AdditionalBackBufferDescription, AdditionalRenderTargetView, null, SuperSamplingCount, bindNewRenderTargetsToDeviceContext: true);
                }
                else
                {
                    currentShaderResourceView = AdditionalShaderResourceView;
                    renderingContext.SetBackBuffer(SourceBackBuffer, SourceBackBufferDescription, SourceRenderTargetView, null, SuperSamplingCount, bindNewRenderTargetsToDeviceContext: true);
                }

                // Because rendering context's current shader resource view can also be the currentShaderResourceView 
                // we need to set PS shader resource to null before applying states (and set this resource to the shader)
                contextStatesManager.SetPixelShaderResource(null, 0);


                // When the post process changed additional states, restore the default states
                if (contextStatesManager.pendingStateChanges > ContextStatesManager.DefaultStateChange)
                    contextStatesManager.RestoreDefaultStates(renderingContext.CommonStates, true);
            }


            // The final process always writes to the destination buffer, whatever parity the loop
            // ended on. currentShaderResourceView holds the output of the last swap pass.
            renderingContext.SetBackBuffer(DestinationBackBuffer, DestinationBackBufferDescription, DestinationRenderTargetView, null, SuperSamplingCount, bindNewRenderTargetsToDeviceContext: true);

            PostProcesses[PostProcesses.Count - 1].Render(renderingContext, currentShaderResourceView);
        }
        
        /// <summary>
        /// Adds the step execution time to the PostProcessingRenderTimeMs in the renderingStatistics
        /// </summary>
        /// <param name="stepExecutionTimeInMilliseconds">step execution time in milliseconds</param>
        /// <param name="renderingStatistics">reference to RenderingStatistics class where the step execution time should be written</param>
        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.PostProcessingRenderTimeMs += stepExecutionTimeInMilliseconds;
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string returnString = base.ToString();

            returnString += ("  PostProcesses: ");

            // If PostProcesses is null or contains a null entry, this throws.
            for (int i = 0; i < PostProcesses.Count; i++)
            {
                PostProcessBase biltStep = PostProcesses[i];

                if (i > 0)
                    returnString += ", ";

                returnString += biltStep.GetType().Name;
            }

            return returnString;
        }


        /// <summary>
        /// Dispose is called to clean all used resources
        /// </summary>
        /// <param name="disposing">True when Dispose is called directly, False when called from finalizer</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This only clears references. The buffers and views are owned by whoever supplied
                // them.
                ClearBackBuffers();
            }

            base.Dispose(disposing);
        }
    }
}
