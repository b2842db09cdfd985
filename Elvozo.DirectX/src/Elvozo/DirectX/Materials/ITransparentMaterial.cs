namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// ITransparentMaterial is implemented by materials that can be transparent.
    /// </summary>
    public interface ITransparentMaterial
    {
        /// <summary>
        /// Gets a boolean that specifies if the material is transparent.
        /// </summary>
        bool HasTransparency { get; }
    }
}
