using System.Collections.Generic;
using Elvozo.DirectX.Lights;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Shaders
{
    /// <summary>
    /// IStandardShader is implemented by the shaders that are used by the StandardEffect (DirectionalLightShader and SuperShader).
    /// </summary>
    public interface IStandardShader
    {
        /// <summary>
        /// Loads all shaders that can be used by this shader.
        /// </summary>
        void PreloadShaders();

        /// <summary>
        /// Sets the per frame constant buffers (camera and lights).
        /// </summary>
        void ApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext);

        /// <summary>
        /// Sets the shaders and constant buffers for the material and the object.
        /// </summary>
        void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry);

        /// <summary>
        /// Sets custom per frame constant buffers; when null is passed, the shader's own buffer is used.
        /// </summary>
        void SetCustomPerFrameConstantBuffers(Buffer perFrameCameraConstantsBuffer, Buffer perFrameLightsConstantsBuffer);

        /// <summary>
        /// Makes the shader forget the material flags that are stored on the rendered objects.
        /// </summary>
        void ResetRenderableGeometryMaterialFlagsValue();
    }
}
