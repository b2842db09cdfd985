using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IDiffuseMaterial is implemented by materials with a diffuse color.
    /// </summary>
    public interface IDiffuseMaterial : ITransparentMaterial
    {
        /// <summary>
        /// Gets the diffuse color.
        /// </summary>
        Color3 DiffuseColor { get; }

        /// <summary>
        /// Gets the alpha value (opacity).
        /// </summary>
        float Alpha { get; }

        /// <summary>
        /// Gets a boolean that specifies if the DiffuseColor is already multiplied by Alpha.
        /// </summary>
        bool IsPreMultipliedAlphaColor { get; }
    }
}
