/*
 * Combines the left-eye and right-eye images into the final render target by drawing a full-screen
 * quad. On the first run it lazily builds the quad mesh, its renderable primitive, the
 * post-processing vertex shader and the matching input layout. Each later run sets opaque, no-cull
 * and no-depth states and binds the two eye views to pixel shader slots 0 and 1. It then lets the
 * supplied action set the pixel shader and draws the quad. Afterwards it unbinds the views,
 * restores the rasterizer and depth states, and points the context back at the final back buffer.
 */
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SimpleResolveStereoscopicImagesRenderingStep can be used to combine two stereo images
    /// </summary>
    public class SimpleResolveStereoscopicImagesRenderingStep : ResolveStereoscopicImagesRenderingStep
    {
        /// <summary>
        /// Created on first use and released in Dispose; the renderable primitive below wraps this
        /// mesh.
        /// </summary>
        private SimpleMesh<PositionTexture> _fullScreenQuadMesh;
        protected SharedDXResourceWrapper<VertexShader> vertexShaderSharedResource;

        protected SharedDXResourceWrapper<InputLayout> inputLayoutSharedResource;

        protected RenderableMeshPrimitive fullScreenQuadRenderableMeshPrimitive;

        /// <summary>
        /// Called after the eye textures are bound and before the quad is drawn, so it only needs
        /// to set the pixel shader that reads slots 0 and 1.
        /// </summary>
        protected System.Action<RenderingContext> ApplyPixelShaderAction;

        /// <summary>
        /// SimpleResolveStereoscopicImagesRenderingStep constructor
        /// </summary>
        /// <param name="name">The name of the step used for easier debugging in the RenderingStepsListener</param>
        /// <param name="applyPixelShaderAction">Action that applies the final pixel shader</param>
        /// <param name="description">The description of the step used for easier debugging in the RenderingStepsListener</param>
        /// <exception cref="System.ArgumentNullException">applyPixelShaderAction is null</exception>
        public SimpleResolveStereoscopicImagesRenderingStep(string name, System.Action<RenderingContext> applyPixelShaderAction, string description = null)
            : base(name, description)
        {
            // Rejected here because ResolveStereoscopicImagesToRenderTarget calls the action
            // without a null check.
            if (applyPixelShaderAction == null)
                throw new System.ArgumentNullException("applyPixelShaderAction");

            ApplyPixelShaderAction = applyPixelShaderAction;
        }


        /// <summary>
        /// OnRun is called from the RenderingStepBase class.
        /// </summary>
        /// <param name="renderingContext">The rendering context</param>
        protected override void OnRun(RenderingContext renderingContext)
        {
            // Resources must exist before resolving, because the resolve step silently does
            // nothing while the vertex shader is null.
            CreateVROverlayResourcesIfNeeded(renderingContext);

            ResolveStereoscopicImagesToRenderTarget(renderingContext);
        }


        /// <summary>
        /// Generate the VROverlay resources if they are not yet created.
        /// </summary>
        /// <param name="renderingContext">The rendering context</param>
        private void CreateVROverlayResourcesIfNeeded(RenderingContext renderingContext)
        {
            // The vertex shader doubles as the "already created" marker, so the mesh is built once
            // per instance until Dispose nulls the shader.
            if (vertexShaderSharedResource != null)
                return;

            var dxDevice = renderingContext.DXDevice;

            _fullScreenQuadMesh = GeometryMeshGenerator.CreateFullScreenQuad("SimpleResolveStereoscopicImagesQuad", true);
            _fullScreenQuadMesh.InitializeResources(dxDevice);

            fullScreenQuadRenderableMeshPrimitive = new RenderableMeshPrimitive(_fullScreenQuadMesh);

            // Position plus texture coordinate matches the PositionTexture vertices of the quad
            // mesh.
            var vertexInputLayout = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.TextureCoordinate);
            vertexShaderSharedResource = dxDevice.EffectsManager.GetVertexShader("PostProcessing.PostProcessingVertexShader.vs", vertexInputLayout, out inputLayoutSharedResource);
        }

        private void ResolveStereoscopicImagesToRenderTarget(RenderingContext renderingContext)
        {
            var virtualRealityContext = renderingContext.VirtualRealityContext;

            // Nothing is drawn if resources are missing, there is no VR context, or the provider
            // is disabled.
            if (vertexShaderSharedResource == null || virtualRealityContext == null || !virtualRealityContext.VirtualRealityProvider.IsEnabled)
                return;

            var contextStatesManager = renderingContext.ContextStatesManager;
            var commonStates = renderingContext.DXScene.DXDevice.CommonStates;

            renderingContext.DeviceContext.OutputMerger.SetTargets(renderingContext.FinalRenderTargetView);

            // The opaque blend state, no culling and disabled depth testing let the quad overwrite
            // every pixel of the target, regardless of its winding or of existing depth.
            contextStatesManager.InputLayout = inputLayoutSharedResource.Resource;
            contextStatesManager.VertexShader = vertexShaderSharedResource.Resource;
            contextStatesManager.BlendState = commonStates.Opaque;
            contextStatesManager.RasterizerState = commonStates.CullNone;
            contextStatesManager.DepthStencilState = commonStates.DepthNone;
            contextStatesManager.SetSamplerState(renderingContext.DXDevice.CommonStates.ClampSampler, 0);

            // Slot 0 holds the left eye and slot 1 the right eye; the pixel shader set by the
            // action must use the same order.
            contextStatesManager.SetPixelShaderResource(LeftEyeShaderResourceView, 0);
            contextStatesManager.SetPixelShaderResource(RightEyeShaderResourceView, 1);

            ApplyPixelShaderAction(renderingContext);
            
            fullScreenQuadRenderableMeshPrimitive.RenderGeometry(renderingContext);

            // After the quad is drawn, we need to release the pixel shader resources
            contextStatesManager.SetPixelShaderResource(null, 0);
            // A view still bound as a shader input cannot be bound as a render target in Direct3D
            // 11, so both slots are cleared for later steps.
            contextStatesManager.SetPixelShaderResource(null, 1);

            // Restore rasterizer and depth stencil states
            contextStatesManager.RasterizerState = commonStates.DefaultRasterizerState;
            // Only these two states are restored; the blend state, sampler, shaders and input
            // layout stay as set here.
            contextStatesManager.DepthStencilState = commonStates.DefaultOpaqueDepthStencilState;

           renderingContext.SetBackBuffer(renderingContext.FinalBackBuffer, renderingContext.FinalBackBufferDescription, renderingContext.FinalRenderTargetView, null, 1, true);
        }


        /// <summary>
        /// This step's time is counted toward the total render time rather than a separate
        /// category.
        /// </summary>
        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.CompleteRenderTimeMs += stepExecutionTimeInMilliseconds;
        }

        /// <summary>
        /// The shared wrappers are released through DisposeHelper, which also nulls the fields; a
        /// later run would then recreate all resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_fullScreenQuadMesh != null)
                {
                    _fullScreenQuadMesh.Dispose();
                    _fullScreenQuadMesh = null;
                }

                DisposeHelper.DisposeAndNullify(ref vertexShaderSharedResource);
                DisposeHelper.DisposeAndNullify(ref inputLayoutSharedResource);
            }

            base.Dispose(disposing);
        }
    }
}
