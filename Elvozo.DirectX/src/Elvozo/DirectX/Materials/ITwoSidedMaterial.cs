namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// ITwoSidedMaterial is implemented by materials that can be rendered on both sides of the triangles.
    /// </summary>
    public interface ITwoSidedMaterial
    {
        /// <summary>
        /// Gets a boolean that specifies if both sides of the triangles are rendered.
        /// </summary>
        bool IsTwoSided { get; }
    }
}
