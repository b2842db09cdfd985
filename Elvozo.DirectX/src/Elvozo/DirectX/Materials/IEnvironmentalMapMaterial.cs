using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IEnvironmentalMapMaterial is implemented by materials that reflect the environment from a cube map (see EnvironmentalMapEffect).
    /// </summary>
    public interface IEnvironmentalMapMaterial
    {
        /// <summary>
        /// Gets the environmental cube map.
        /// </summary>
        ShaderResourceView EnvironmentalCubeMap { get; }

        /// <summary>
        /// Gets the texture that defines the reflection factor for each pixel (when null the ReflectionFactor is used).
        /// </summary>
        ShaderResourceView ReflectionMap { get; }

        /// <summary>
        /// Gets the reflection factor (color) that is used when the ReflectionMap is null.
        /// </summary>
        Color3 ReflectionFactor { get; }
    }
}
