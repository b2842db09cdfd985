namespace Elvozo.DirectX.PostProcessing
{
    /// <summary>
    /// ToonShadingPostProcess adds the effect of color groups
    /// </summary>
    public class ToonShadingPostProcess : SimplePixelShaderPostProcess
    {
        /// <summary>
        /// Like the black and white effect, only the resource name differs; all rendering comes
        /// from the base class.
        /// </summary>
        public ToonShadingPostProcess()
            : base("PostProcessing.ToonShading.ps")
        {
        }
    }
}
