/*
 * Blurs the SSAO texture by reusing SimpleBlurPostProcess with an SSAO-specific pixel shader. It
 * binds the normal-depth texture to pixel shader slot 1 with a clamp sampler and sends
 * DepthThreshold through the base's StartOffset constant. The SSAO provider unbinds slot 1 after
 * its post-processing step.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Elvozo.DirectX;
using Elvozo.DirectX.PostProcessing;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SsaoBlurPostProcess is a postprocess used in SSAO rendering.
    /// </summary>
    public class SsaoBlurPostProcess : SimpleBlurPostProcess
    {
        private ShaderResourceView _normalDepthShaderResourceView;

        public ShaderResourceView NormalDepthShaderResourceView
        {
            get { return _normalDepthShaderResourceView; }
            set { _normalDepthShaderResourceView = value; }
        }

        public float DepthThreshold { get; set; }

        public SsaoBlurPostProcess(bool isVerticalBlur = false)
            : base(isVerticalBlur, 5)
        {
            DepthThreshold = 1.0f;

            // This is set after the base constructor has run, so it replaces the shader name the
            // base chose.
            pixelShaderResourceName = "ShadowMapping.SSAO_Blur.ps";
        }

        protected override void ApplyCustomResources(RenderingContext renderingContext)
        {
            // When no view is set, slot 1 and its sampler are left untouched.
            if (NormalDepthShaderResourceView != null)
            {
                renderingContext.ContextStatesManager.SetPixelShaderResource(NormalDepthShaderResourceView, 1);
                renderingContext.ContextStatesManager.SetSamplerState(renderingContext.DXDevice.CommonStates.ClampSampler, 1);
            }

            base.ApplyCustomResources(renderingContext);
        }

        protected override void UpdatePerFrameConstantsBufferData(RenderingContext renderingContext, ref SimpleBlurPostProcess.PerFrameConstantBuffer perFrameConstantsBufferData)
        {
            base.UpdatePerFrameConstantsBufferData(renderingContext, ref perFrameConstantsBufferData);

            // This is written after the base has filled the buffer, so DepthThreshold replaces the
            // base's StartOffset value; by default it is 1.0.
            perFrameConstantsBufferData.StartOffset = DepthThreshold;
        }
    }
}
