/*
 * Blur pass for the variance shadow map that keeps the inherited blur setup but sets its own pixel
 * shader resource name and supplies its own sampler. The sampler is built from parentDXDevice on
 * the first GetSamplerState call, cached in a field for later calls, and released on dispose
 * before the base class disposes.
 */
using System.Diagnostics.CodeAnalysis;
using Elvozo.DirectX.PostProcessing;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// VarianceDepthBlurPostProcess
    /// </summary>
    public class VarianceDepthBlurPostProcess : SimpleBlurPostProcess
    {
        private SamplerState _samplerState;

        /// <summary>
        /// VarianceDepthBlurPostProcess
        /// </summary>
        /// <param name="isVerticalBlur">isVerticalBlur</param>
        /// <param name="filterWidth">filterWidth</param>
        public VarianceDepthBlurPostProcess(bool isVerticalBlur = false, int filterWidth = 5)
            : base(isVerticalBlur, filterWidth)
        {
            // Set after the base constructor has run, so the name stored in the field is this
            // variance depth blur shader.
            pixelShaderResourceName = "ShadowMapping.VarianceDepthBlurShader.ps";
        }

        /// <summary>
        /// GetSamplerState
        /// </summary>
        /// <param name="renderingContext">renderingContext</param>
        /// <returns>SamplerState</returns>
        protected override SamplerState GetSamplerState(RenderingContext renderingContext)
        {
            // The sampler is created only on the first call and the same instance is returned
            // afterwards.
            if (_samplerState == null)
            {
                // Border addressing with a black border makes samples outside the texture read as
                // zero, and a MaximumLod of 0 limits sampling to the top mip level.
                var samplerStateDescription = new SamplerStateDescription()
                {
                    Filter = Filter.Anisotropic,
                    AddressU = TextureAddressMode.Border,
                    AddressV = TextureAddressMode.Border,
                    AddressW = TextureAddressMode.Border,
                    MinimumLod = 0,
                    MaximumLod = 0,
                    MipLodBias = 0,
                    MaximumAnisotropy = 16,
                    ComparisonFunction = Comparison.Never,
                    BorderColor = Color4.Black
                };

                _samplerState = new SamplerState(parentDXDevice.Device, samplerStateDescription);
            }

            return _samplerState;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">disposing</param>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_samplerState")]
        protected override void Dispose(bool disposing)
        {
            // DisposeAndNullify leaves the field null, so a later GetSamplerState call would build
            // a new sampler.
            DisposeHelper.DisposeAndNullify(ref _samplerState);

            base.Dispose(disposing);
        }
    }
}
