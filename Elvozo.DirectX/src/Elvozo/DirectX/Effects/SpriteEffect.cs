using SharpDX.Direct3D11;
using SharpDX;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Materials;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// SpriteEffect is the base for 2D effects that are optimized for drawing SpriteGraphicsObject2D objects.
    /// </summary>
    public abstract class SpriteEffect : SharedDXDeviceResource
    {
        /// <summary>
        /// Gets the input elements that are required on the vertex buffer.
        /// </summary>
        public abstract InputLayoutType RequiredInputLayoutType { get; }

        /// <summary>
        /// Gets frame number when the current effect was last applied.
        /// </summary>
        public int LastUsedFrameNumber { get; private set; }

        /// <summary>
        /// Sprite effects are device resources that stay independent of the 3D Effect pipeline.
        /// Callers drive them per frame and per batch.
        /// </summary>
        protected SpriteEffect(string name)
            : base(name)
        {
        }

        /// <summary>
        /// This method initializes the effect and calls the OnApplyPerFrameSettings method
        /// </summary>
        /// <param name="renderingContext">RenderingContext</param>
        public void ApplyPerFrameSettings(RenderingContext renderingContext)
        {
            // The effect initializes itself lazily if it is used before initialization, and logs a
            // warning.
            if (!IsInitialized) // OnInitializeResources should be called first (when RenderingWithShadows is used, the RenderFunc is called before the renderingContext.BackBufferRenderView is set)
            {
                InitializeResources(renderingContext.DXDevice);
                DXEngineLogger.WarnFormat(DXDevice.Logger, "SpriteEffect {0} initialized in ApplyPerFrameSettings", new object[] { Name });
            }

            // This is set before OnApplyPerFrameSettings, so callers can skip repeating the
            // per-frame setup within the same frame.
            LastUsedFrameNumber = renderingContext.FrameNumber;
            OnApplyPerFrameSettings(renderingContext);
        }

        protected abstract void OnApplyPerFrameSettings(RenderingContext renderingContext);
        public abstract void ApplyBatchTransform(bool isTransformMatrixIdentity, ref Matrix transformMatrix);
        public abstract void ApplyBatchStates(BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState);
        public abstract void ApplyTextureSetting(ShaderResourceView texture);

        /// <summary>
        /// Calling this method will reset LastUsedFrameNumber to -1.
        /// </summary>
        public void ResetLastUsedFrameNumber()
        {
            // -1 never equals a real frame number, so the next frame is forced to run
            // ApplyPerFrameSettings again.
            LastUsedFrameNumber = -1;
        }

        /// <summary>
        /// Called when Shaders should be preloaded that would get used when rendering a scene using this effect.
        /// <para>This can be called on update loading thread for example before the scene is replaced new in the DXScene.</para>
        /// </summary>
        public abstract void PreloadShaders();
    }
}
