using SharpDX;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// IPointLight defines a light that shines from a position in all directions.
    /// </summary>
    public interface IPointLight : ILight
    {
        /// <summary>
        /// Gets or sets the diffuse color of the light.
        /// </summary>
        Color3 DiffuseColor { get; set; }

        /// <summary>
        /// Gets or sets the specular color of the light.
        /// </summary>
        Color3 SpecularColor { get; set; }

        /// <summary>
        /// Gets or sets the position of the light.
        /// </summary>
        Vector3 Position { get; set; }

        /// <summary>
        /// Gets or sets the range of the light.
        /// </summary>
        float Range { get; set; }

        /// <summary>
        /// Gets or sets the attenuation (constant, linear and quadratic factors in X, Y and Z).
        /// </summary>
        Vector3 Attenuation { get; set; }
    }
}
