namespace Elvozo.DirectX.PostProcessing;

using SharpDX.Direct3D11;

/// <summary>
///     Copies the source texture to the render target by using a linear clamp sampler.
/// </summary>
/// <seealso cref="SimplePixelShaderPostProcess" />
public class DownSamplePostProcess : SimplePixelShaderPostProcess
{
    /// <summary>
    /// Never assigned here, so it is null unless a subclass sets it; Dispose releases it only when
    /// set.
    /// </summary>
    private SamplerState _pointSampler;

    public DownSamplePostProcess()
        : base("PostProcessing.RenderTextureOriginalColor.ps")
    {
    }

    /// <summary>
    /// Lets subclasses use a different pixel shader while keeping the linear clamp sampling.
    /// </summary>
    protected DownSamplePostProcess(string pixelShaderResourceName)
        : base(pixelShaderResourceName)
    {
    }

    /// <summary>
    /// The linear clamp sampler is shared from the device's common states, so this class never
    /// creates or owns it.
    /// </summary>
    protected override SamplerState GetSamplerState(RenderingContext renderingContext)
        => renderingContext.DXDevice.CommonStates.LinearClampSampler;


    protected override void Dispose(bool disposing)
    {
        DisposeHelper.DisposeAndNullify(ref _pointSampler);

        base.Dispose(disposing);
    }
}
