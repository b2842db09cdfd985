using SharpDX;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// IAmbientLight defines an ambient light that lights all objects with the same color.
    /// </summary>
    public interface IAmbientLight : ILight
    {
        /// <summary>
        /// Gets or sets the color of the ambient light.
        /// </summary>
        Color3 Color { get; set; }
    }
}
