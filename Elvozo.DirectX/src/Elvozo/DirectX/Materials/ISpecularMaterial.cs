using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// ISpecularMaterial is implemented by materials with a specular color.
    /// </summary>
    public interface ISpecularMaterial
    {
        /// <summary>
        /// Gets a boolean that specifies if the specular color is used.
        /// </summary>
        bool HasSpecularColor { get; }

        /// <summary>
        /// Gets the specular color.
        /// </summary>
        Color3 SpecularColor { get; }

        /// <summary>
        /// Gets the specular power.
        /// </summary>
        float SpecularPower { get; }
    }
}
