using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// ILineMaterial is implemented by materials that are used to render lines.
    /// </summary>
    public interface ILineMaterial
    {
        /// <summary>
        /// Gets the line color.
        /// </summary>
        Color4 LineColor { get; }

        /// <summary>
        /// Gets the line thickness.
        /// </summary>
        float LineThickness { get; }

        /// <summary>
        /// Gets the depth bias.
        /// </summary>
        float DepthBias { get; }

        /// <summary>
        /// Gets the factor that increases the depth bias with the distance from the camera.
        /// </summary>
        float DynamicDepthBiasFactor { get; }
    }
}
