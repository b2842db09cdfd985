using SharpDX;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// IDirectionalLight defines a light that shines in one direction.
    /// </summary>
    public interface IDirectionalLight : ILight
    {
        /// <summary>
        /// Gets or sets the direction in which the light is shining.
        /// </summary>
        Vector3 Direction { get; set; }

        /// <summary>
        /// Gets or sets the diffuse color of the light.
        /// </summary>
        Color3 DiffuseColor { get; set; }

        /// <summary>
        /// Gets or sets the specular color of the light.
        /// </summary>
        Color3 SpecularColor { get; set; }
    }
}
