namespace Elvozo.DirectX.PostProcessing
{
    /// <summary>
    /// BlackAndWhitePostProcess class is an example that shows how to write a simple post processing.
    /// </summary>
    public class BlackAndWhitePostProcess : SimplePixelShaderPostProcess
    {
        /// <summary>
        /// The shader is found by resource name, and no shader object is created here; that happens
        /// when the effect is attached to a device.
        /// </summary>
        public BlackAndWhitePostProcess()
            : base("PostProcessing.BlackAndWhite.ps")
        {
        }
    }
}
