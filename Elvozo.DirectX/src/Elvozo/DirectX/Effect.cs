using System.Collections.Generic;
using Elvozo.DirectX.Lights;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Effect is the base class for all effects that define how 3D objects are rendered.
    /// An effect hosts the shaders and the constant buffers; ApplyPerFrameSettings is called once per frame
    /// and ApplyMaterial is called for each rendered object.
    /// Effects are shared resources: they are registered to the <see cref="EffectsManager"/> and each user adds a reference.
    /// </summary>
    public abstract class Effect : SharedDXDeviceResource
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
        /// Initializes a new instance of the Effect class.
        /// </summary>
        /// <param name="name">name of the effect</param>
        protected Effect(string name)
            : base(name)
        {
            LastUsedFrameNumber = -1;
        }

        /// <summary>
        /// Initializes the effect (when this was not done before) and calls the OnApplyPerFrameSettings method.
        /// </summary>
        /// <param name="camera">camera</param>
        /// <param name="lights">lights</param>
        /// <param name="renderingContext">RenderingContext</param>
        public void ApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            if (!IsInitialized)
                InitializeResources(renderingContext.DXDevice);

            LastUsedFrameNumber = renderingContext.FrameNumber;
            OnApplyPerFrameSettings(camera, lights, renderingContext);
        }

        /// <summary>
        /// Sets the settings that are the same for all objects in one frame (camera and lights constant buffers).
        /// </summary>
        protected abstract void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext);

        /// <summary>
        /// Sets the shaders, states and constant buffers for rendering the specified object with the specified material.
        /// </summary>
        public abstract void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry);

        /// <summary>
        /// Called when the shaders that would be used by this effect should be loaded before they are used.
        /// </summary>
        public abstract void PreloadShaders();

        /// <summary>
        /// Resets LastUsedFrameNumber to -1 so that ApplyPerFrameSettings is called again in the next frame.
        /// </summary>
        public virtual void ResetLastUsedFrameNumber()
        {
            LastUsedFrameNumber = -1;
        }
    }
}
