/*
 * Runs the ToNonPremultipliedAlpha pixel shader resource through the shared single-shader
 * post-process base class.
 */
namespace Elvozo.DirectX.PostProcessing;

public class ToNonPremultipliedAlphaPostProcess : SimplePixelShaderPostProcess
{
    public ToNonPremultipliedAlphaPostProcess()
        : base("PostProcessing.ToNonPremultipliedAlpha.ps")
    {
    }
}
