using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IEmissiveMaterial is implemented by materials with an emissive color.
    /// </summary>
    public interface IEmissiveMaterial
    {
        /// <summary>
        /// Gets the emissive color.
        /// </summary>
        Color3 EmissiveColor { get; }

        /// <summary>
        /// Gets a boolean that specifies if the material has only the emissive color (and no diffuse color).
        /// </summary>
        bool HasOnlyEmissiveColor { get; }
    }
}
