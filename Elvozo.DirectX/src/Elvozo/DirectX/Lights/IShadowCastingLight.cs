namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// IShadowCastingLight defines a light that can cast shadows.
    /// </summary>
    public interface IShadowCastingLight : ILight
    {
        /// <summary>
        /// Gets or sets a value that indicates whether the light casts shadows.
        /// </summary>
        bool IsCastingShadow { get; set; }
    }
}
