/*
 * Manages the textures and post processes for screen space ambient occlusion and redirects
 * rendering into them for one frame step. Each OnRun works out the wanted texture size, recreates
 * the textures or the blur chain only when the size or the provider's blur count changed, and then
 * rewires the post-processing step to them. It then hands the current back buffer to the step that
 * restores it, makes the normal-depth texture the render target, and publishes the resulting
 * shader resource views to the provider and the DXScene. The provider is shared state: it supplies
 * sizes and counts, and receives the current texture size and views.
 */
using System;
using System.Collections.Generic;
using Elvozo.DirectX.PostProcessing;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace Elvozo.DirectX
{
    /// <summary>
    /// PrepareSsaoRenderingStep prepares the render targets for Screen Space Ambient Occlusion (SSAO) rendering:
    /// it creates the normal-depth and ambient occlusion textures (their size is defined by the ScreenSpaceAmbientOcclusionRenderingProvider),
    /// sets the normal-depth texture as the current back buffer (the ChangeRenderTargetFromSsaoRenderingStep sets the original back buffer back),
    /// and sets up the post processes of the RenderSsaoPostProcessingRenderingStep that render and blur the ambient occlusion.
    /// </summary>
    public class PrepareSsaoRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// Source of the size settings and blur count, and link to the two companion rendering
        /// steps; it is never null because the constructor rejects null.
        /// </summary>
        private readonly ScreenSpaceAmbientOcclusionRenderingProvider _ssaoProvider;

        /// <summary>
        /// Set once the normal-depth targets are cleared and reset by MarkShadowEffectAsNotCleared
        /// or CreateResources; while true, OnRun leaves the previous contents in place.
        /// </summary>
        private bool _isShadowEffectCleared;

        /// <summary>
        /// Size the current textures were created with; OnRun compares it with the newly computed
        /// size to decide whether to recreate them.
        /// </summary>
        private Size2 _usedTextureSize;

        /// <summary>
        /// The normal-depth views all refer to one texture and are created and disposed together.
        /// </summary>
        private Texture2D _normalDepthTexture;
        private Texture2DDescription _normalDepthTextureDescription;
        private RenderTargetView _normalDepthRenderTargetView;
        private ShaderResourceView _normalDepthShaderResourceView;
        private DepthStencilView _normalDepthDepthStencilView;

        // Two ambient occlusion textures are used for swapping in the post processes (render SSAO, then blur it).
        private Texture2D _ssaoTexture1;
        /// <summary>
        /// Texture 1 and texture 2 have the same size and R16_Float format, so the post processes
        /// can alternate reading one and writing the other.
        /// </summary>
        private Texture2DDescription _ssaoTexture1Description;
        private RenderTargetView _ssaoRenderTargetView1;
        private ShaderResourceView _ssaoShaderResourceView1;

        private Texture2D _ssaoTexture2;
        private Texture2DDescription _ssaoTexture2Description;
        private RenderTargetView _ssaoRenderTargetView2;
        private ShaderResourceView _ssaoShaderResourceView2;

        // The ambient occlusion texture (1 or 2) that the last post process writes to.
        private ShaderResourceView _ssaoShaderResourceView;

        /// <summary>
        /// Recreated together with the blur list; both are disposed and built again whenever the
        /// blur count changes.
        /// </summary>
        private RenderSsaoPostProcess _renderSsaoPostProcess;
        /// <summary>
        /// Holds a horizontal and a vertical blur for each blur pass, so its Count is twice
        /// SsaoTextureBlurCount; OnRun relies on this when it compares counts.
        /// </summary>
        private List<SsaoBlurPostProcess> _blurPostProcesses;

        /// <summary>
        /// Covers the whole SSAO texture, which can be smaller than the screen viewport.
        /// </summary>
        private ViewportF _ssaoViewport;

        public PrepareSsaoRenderingStep(string name, ScreenSpaceAmbientOcclusionRenderingProvider ssaoProvider, string description = null)
            : base(name, description)
        {
            // Every later method dereferences the provider without a check, so a null provider is
            // rejected here.
            if (ssaoProvider == null)
                throw new ArgumentNullException("ssaoProvider");

            _ssaoProvider = ssaoProvider;
        }

        /// <summary>
        /// Marks the normal-depth texture as not cleared, so it is cleared again when this step runs (at the start of the next frame).
        /// </summary>
        public void MarkShadowEffectAsNotCleared()
        {
            // Used when the normal-depth contents from the previous frame must not be kept.
            _isShadowEffectCleared = false;
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            var dxDevice = renderingContext.DXDevice;
            var deviceContext = renderingContext.DeviceContext;

            // Computed every frame because a percent-based size follows changes of the current
            // viewport.
            var textureSize = GetTextureSize(renderingContext);

            bool areResourcesChanged = false;

            if (_normalDepthTexture == null || textureSize != _usedTextureSize)
            {
                CreateResources(dxDevice, textureSize);
                areResourcesChanged = true;
            }

            // Count / 2 is the number of pass pairs; for example, with 4 blurs and a provider
            // count of 3, the values 2 and 3 differ, so the chain is rebuilt.
            if (_blurPostProcesses == null || _ssaoProvider.SsaoTextureBlurCount != _blurPostProcesses.Count / 2)
            {
                CreatePostProcesses(dxDevice);
                areResourcesChanged = true;
            }

            // The post processes use the textures until one of them is created again.
            if (areResourcesChanged)
                SetupPostProcessingRenderingStep();


            // Remember the current back buffer and viewport - they are set back by the ChangeRenderTargetFromSsaoRenderingStep.
            var changeBackBufferRenderingStep = _ssaoProvider.ChangeRenderTargetFromSsaoRenderingStep;
            // If no restoring step exists, nothing records the original back buffer.
            if (changeBackBufferRenderingStep != null)
            {
                changeBackBufferRenderingStep.SetNewBackBuffer(renderingContext.CurrentBackBuffer,
                                                               renderingContext.CurrentBackBufferDescription,
                                                               renderingContext.CurrentRenderTargetView,
                                                               renderingContext.CurrentDepthStencilView,
                                                               renderingContext.CurrentSupersamplingCount);

                // The viewport is saved before this method replaces it with _ssaoViewport.
                changeBackBufferRenderingStep.NewViewport = renderingContext.CurrentViewport;
            }


            // The normal-depth pass renders into the normal-depth texture.
            renderingContext.SetBackBuffer(_normalDepthTexture, _normalDepthTextureDescription, _normalDepthRenderTargetView, _normalDepthDepthStencilView, 1, true);

            // The context's viewport and the rasterizer viewport are both set so that later steps
            // read a value matching what is bound.
            renderingContext.CurrentViewport = _ssaoViewport;
            deviceContext.Rasterizer.SetViewport(_ssaoViewport);

            if (!_isShadowEffectCleared)
            {
                // Pixels without objects get a very large depth, so they do not add occlusion.
                deviceContext.ClearRenderTargetView(_normalDepthRenderTargetView, new RawColor4(0, 0, 0, 100000.0f));
                // Only depth is cleared; the stencil value passed as 0 is not used.
                deviceContext.ClearDepthStencilView(_normalDepthDepthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);

                // After this the targets are cleared again only after a resource recreation or an
                // explicit mark.
                _isShadowEffectCleared = true;
            }


            // The last post process writes to the ambient occlusion texture that is used by the standard effect.
            _ssaoProvider.NormalDepthShaderResourceView = _normalDepthShaderResourceView;
            // This may still be null if CreateResources ran but SetupPostProcessingRenderingStep
            // was not reached; here it is always called after any recreation.
            _ssaoProvider.SsaoShaderResourceView = _ssaoShaderResourceView;

            renderingContext.DXScene.SSAONormalDepthShaderResourceView = _normalDepthShaderResourceView;
            renderingContext.DXScene.SSAOShadowMapShaderResourceView = _ssaoShaderResourceView;
        }

        /// <summary>
        /// Returns a size of at least 1 by 1 pixels; fractional results are truncated.
        /// </summary>
        private Size2 GetTextureSize(RenderingContext renderingContext)
        {
            int width, height;

            // In this mode the provider values are factors of the viewport: a 1920 by 1080
            // viewport with factors 0.5 gives 960 by 540.
            if (_ssaoProvider.IsShadowTextureSizePercent)
            {
                width = (int)(renderingContext.CurrentViewport.Width * _ssaoProvider.ShadowTextureWidth);
                height = (int)(renderingContext.CurrentViewport.Height * _ssaoProvider.ShadowTextureHeight);
            }
            else
            {
                // In this mode the values are absolute pixel sizes, truncated to integers.
                width = (int)_ssaoProvider.ShadowTextureWidth;
                height = (int)_ssaoProvider.ShadowTextureHeight;
            }

            // A tiny factor such as 0.0001 on a 1000 pixel viewport gives 0.1, truncated to 0;
            // Math.Max raises it to 1 so texture creation gets a valid size.
            return new Size2(Math.Max(1, width), Math.Max(1, height));
        }

        private void SetupPostProcessingRenderingStep()
        {
            // The post processes (render SSAO and the blurs) swap between the two ambient occlusion textures:
            // with an even count the last one writes to texture 1, with an odd count to texture 2.
            bool isOutputInTexture1 = ((1 + _blurPostProcesses.Count) % 2) == 0;
            // With one blur pass there are 1 + 2 = 3 post processes, 3 % 2 is 1, so the output is
            // texture 2; with no blurs 1 % 2 is 1 and the output is also texture 2.
            _ssaoShaderResourceView = isOutputInTexture1 ? _ssaoShaderResourceView1 : _ssaoShaderResourceView2;

            var renderPostProcessingRenderingStep = _ssaoProvider.RenderSsaoPostProcessingRenderingStep;
            // The output view is chosen before this early return, so OnRun can still publish it
            // when no post-processing step is attached.
            if (renderPostProcessingRenderingStep == null || _renderSsaoPostProcess == null)
                return;

            // Views are passed again on every setup because recreated textures give new view
            // objects.
            _renderSsaoPostProcess.NormalDepthShaderResourceView = _normalDepthShaderResourceView;

            var postProcesses = renderPostProcessingRenderingStep.PostProcesses;
            if (postProcesses == null)
            {
                postProcesses = new List<PostProcessBase>();
                renderPostProcessingRenderingStep.PostProcesses = postProcesses;
            }

            // The list is rebuilt from scratch so no post process from an earlier chain, possibly
            // already disposed, stays in it.
            postProcesses.Clear();
            postProcesses.Add(_renderSsaoPostProcess);

            for (int i = 0; i < _blurPostProcesses.Count; i++)
            {
                // Each blur receives the normal-depth view as well as the texture it reads.
                _blurPostProcesses[i].NormalDepthShaderResourceView = _normalDepthShaderResourceView;
                postProcesses.Add(_blurPostProcesses[i]);
            }

            // A count of 1 means no blur passes, so the single SSAO pass writes directly into
            // texture 2, matching the output chosen above.
            if (postProcesses.Count == 1)
            {
                // The SSAO post process reads only the normal-depth texture (set in slot 1).
                renderPostProcessingRenderingStep.InitializeResourcesForSinglePostProcess(_normalDepthShaderResourceView, _ssaoTexture2, _ssaoTexture2Description, _ssaoRenderTargetView2);
            }
            else
            {
                // The last post process writes to the texture of _ssaoShaderResourceView.
                renderPostProcessingRenderingStep.InitializeResourcesForMultiplePostProcesses(
                    _ssaoTexture1, _ssaoTexture1Description, _ssaoRenderTargetView1, _ssaoShaderResourceView1,
                    _ssaoTexture2, _ssaoTexture2Description, _ssaoRenderTargetView2, _ssaoShaderResourceView2,
                    isOutputInTexture1 ? _ssaoTexture1 : _ssaoTexture2,
                    isOutputInTexture1 ? _ssaoTexture1Description : _ssaoTexture2Description,
                    isOutputInTexture1 ? _ssaoRenderTargetView1 : _ssaoRenderTargetView2);
            }
        }

        /// <summary>
        /// Old textures are disposed first, so the fields never point to views of a texture of a
        /// different size.
        /// </summary>
        private void CreateResources(DXDevice dxDevice, Size2 textureSize)
        {
            DisposeTextures();

            int width = textureSize.Width;
            int height = textureSize.Height;

            // Normals (xyz) and depth (w) in view space
            CreateRenderTarget(dxDevice, width, height, Format.R16G16B16A16_Float, "SSAO_NormalDepth",
                               out _normalDepthTexture, out _normalDepthTextureDescription, out _normalDepthRenderTargetView, out _normalDepthShaderResourceView);

            // A depth buffer of the same size lets the normal-depth pass use depth testing without
            // multisampling.
            _normalDepthDepthStencilView = dxDevice.CreateDepthStencilView(width, height, DXDevice.NoMultisamplingSampleDescription, "SSAO_NormalDepth-DepthStencilView");

            CreateRenderTarget(dxDevice, width, height, Format.R16_Float, "SSAO_Texture1",
                               out _ssaoTexture1, out _ssaoTexture1Description, out _ssaoRenderTargetView1, out _ssaoShaderResourceView1);

            CreateRenderTarget(dxDevice, width, height, Format.R16_Float, "SSAO_Texture2",
                               out _ssaoTexture2, out _ssaoTexture2Description, out _ssaoRenderTargetView2, out _ssaoShaderResourceView2);

            _ssaoViewport = new ViewportF(0, 0, width, height, 0.0f, 1.0f);

            _usedTextureSize = textureSize;
            // Stored on the provider so other code can read the size actually in use.
            _ssaoProvider.CurrentShadowTextureSize = textureSize;

            // New textures contain undefined data, so the next OnRun must clear them.
            _isShadowEffectCleared = false;
        }

        private void CreatePostProcesses(DXDevice dxDevice)
        {
            // Disposing first avoids leaking the device resources of the previous chain.
            DisposePostProcesses();

            _renderSsaoPostProcess = new RenderSsaoPostProcess(_ssaoProvider);
            _renderSsaoPostProcess.InitializeResources(dxDevice);

            _blurPostProcesses = new List<SsaoBlurPostProcess>();

            // Each blur pass is done with a horizontal and a vertical blur.
            for (int i = 0; i < _ssaoProvider.SsaoTextureBlurCount; i++)
            {
                var horizontalBlur = new SsaoBlurPostProcess(isVerticalBlur: false);
                horizontalBlur.InitializeResources(dxDevice);
                _blurPostProcesses.Add(horizontalBlur);

                var verticalBlur = new SsaoBlurPostProcess(isVerticalBlur: true);
                verticalBlur.InitializeResources(dxDevice);
                _blurPostProcesses.Add(verticalBlur);
            }
        }

        /// <summary>
        /// Creates a texture without multisampling that can be used both as a render target and as
        /// a shader input; both views refer to the same texture.
        /// </summary>
        private static void CreateRenderTarget(DXDevice dxDevice, int width, int height, Format format, string name,
                                               out Texture2D texture, out Texture2DDescription textureDescription, out RenderTargetView renderTargetView, out ShaderResourceView shaderResourceView)
        {
            textureDescription = dxDevice.CreateTexture2DDescription(width, height, DXDevice.NoMultisamplingSampleDescription, true, false, false, true, format);
            texture = dxDevice.CreateTexture2D(textureDescription);

            renderTargetView = new RenderTargetView(dxDevice.Device, texture);
            shaderResourceView = new ShaderResourceView(dxDevice.Device, texture);

            // Debug names are set only on a debug device, where they identify resources in
            // graphics debug output.
            if (dxDevice.IsDebugDevice)
            {
                texture.DebugName = name;
                renderTargetView.DebugName = name + "-RenderTargetView";
                shaderResourceView.DebugName = name + "-ShaderResourceView";
            }
        }

        private void DisposeTextures()
        {
            // Views are disposed before the texture they were created from.
            DisposeHelper.DisposeAndNullify(ref _normalDepthShaderResourceView);
            DisposeHelper.DisposeAndNullify(ref _normalDepthRenderTargetView);
            DisposeHelper.DisposeAndNullify(ref _normalDepthDepthStencilView);
            DisposeHelper.DisposeAndNullify(ref _normalDepthTexture);

            DisposeHelper.DisposeAndNullify(ref _ssaoShaderResourceView1);
            DisposeHelper.DisposeAndNullify(ref _ssaoRenderTargetView1);
            DisposeHelper.DisposeAndNullify(ref _ssaoTexture1);

            DisposeHelper.DisposeAndNullify(ref _ssaoShaderResourceView2);
            DisposeHelper.DisposeAndNullify(ref _ssaoRenderTargetView2);
            DisposeHelper.DisposeAndNullify(ref _ssaoTexture2);

            // This field aliases view 1 or view 2 and owns nothing, so it is only set to null.
            _ssaoShaderResourceView = null;
            // Resetting to zero makes any later size comparison differ until textures are created
            // again.
            _usedTextureSize = new Size2(0, 0);
        }

        private void DisposePostProcesses()
        {
            DisposeHelper.DisposeAndNullify(ref _renderSsaoPostProcess);

            if (_blurPostProcesses != null)
            {
                // Each blur holds its own device resources, so each one is disposed before the
                // list is dropped.
                foreach (var blurPostProcess in _blurPostProcesses)
                    blurPostProcess.Dispose();

                _blurPostProcesses = null;
            }
        }

        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            // SSAO preparation time is counted with shadow rendering time in the statistics.
            renderingStatistics.RenderShadowsMs += stepExecutionTimeInMilliseconds;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The post-processing step is emptied first so it does not keep references to post
                // processes and textures that are disposed just below.
                var renderPostProcessingRenderingStep = _ssaoProvider.RenderSsaoPostProcessingRenderingStep;
                if (renderPostProcessingRenderingStep != null && renderPostProcessingRenderingStep.PostProcesses != null)
                {
                    renderPostProcessingRenderingStep.PostProcesses.Clear();
                    renderPostProcessingRenderingStep.ClearBackBuffers();
                }

                // Post processes are disposed before textures, since the post processes hold views
                // of those textures.
                DisposePostProcesses();
                DisposeTextures();

                // The scene stops using the disposed textures (the standard effects would still bind them).
                if (parentDXScene != null)
                {
                    parentDXScene.SSAONormalDepthShaderResourceView = null;
                    parentDXScene.SSAOShadowMapShaderResourceView = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
