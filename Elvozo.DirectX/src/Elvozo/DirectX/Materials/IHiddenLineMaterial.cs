namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IHiddenLineMaterial is implemented by line materials that render the lines that are hidden behind other objects.
    /// </summary>
    public interface IHiddenLineMaterial
    {
        /// <summary>
        /// Gets a boolean that specifies if only the hidden parts of the lines are rendered.
        /// </summary>
        bool IsRenderingOnlyHiddenLines { get; }
    }
}
