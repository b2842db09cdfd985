using SharpDX;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// ISpotLight defines a point light that shines in a cone.
    /// </summary>
    public interface ISpotLight : IPointLight
    {
        /// <summary>
        /// Gets or sets the direction of the spot light.
        /// </summary>
        Vector3 Direction { get; set; }

        /// <summary>
        /// Gets or sets the inner cone angle in degrees.
        /// </summary>
        float InnerConeAngle { get; set; }

        /// <summary>
        /// Gets or sets the outer cone angle in degrees.
        /// </summary>
        float OuterConeAngle { get; set; }

        /// <summary>
        /// Gets or sets the fall off of the light between the inner and the outer cone.
        /// </summary>
        float FallOff { get; set; }
    }
}
