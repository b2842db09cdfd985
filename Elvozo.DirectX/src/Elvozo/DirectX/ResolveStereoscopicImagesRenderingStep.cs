using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ResolveStereoscopicImagesRenderingStep can be used to combine two stereo images
    /// </summary>
    public abstract class ResolveStereoscopicImagesRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// Both views are bound only while this step draws, in slots 0 and 1, and are unbound again
        /// afterwards.
        /// </summary>
        public ShaderResourceView LeftEyeShaderResourceView { get; set; }
        public ShaderResourceView RightEyeShaderResourceView { get; set; }
        
        
        /// <summary>
        /// ResolveStereoscopicImagesRenderingStep constructor
        /// </summary>
        /// <param name="name">The name of the step used for easier debugging in the RenderingStepsListener</param>
        /// <param name="description">The description of the step used for easier debugging in the RenderingStepsListener</param>
        protected ResolveStereoscopicImagesRenderingStep(string name, string description = null)
            : base(name, description)
        {
        }


        /// <summary>
        /// This method is called at the end of the OnRunStep method.
        /// In this class it does nothing because the real logic is needed in the derived class.
        /// </summary>
        /// <param name="renderingContext">The rendering context</param>
        protected override void OnRun(RenderingContext renderingContext)
        {
        }
    }
}
