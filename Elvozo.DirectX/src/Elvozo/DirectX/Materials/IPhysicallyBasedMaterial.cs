using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IPhysicallyBasedMaterial is implemented by physically based rendering (PBR) materials.
    /// </summary>
    public interface IPhysicallyBasedMaterial
    {
        /// <summary>
        /// Gets the base color.
        /// </summary>
        Color4 BaseColor { get; }

        /// <summary>
        /// Gets the metalness.
        /// </summary>
        float Metalness { get; }

        /// <summary>
        /// Gets the roughness.
        /// </summary>
        float Roughness { get; }

        /// <summary>
        /// Gets the ambient occlusion factor.
        /// </summary>
        float AmbientOcclusionFactor { get; }
    }
}
