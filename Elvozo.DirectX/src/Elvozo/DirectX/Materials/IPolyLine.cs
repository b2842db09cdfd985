namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IPolyLine is implemented by line materials that can render poly-lines.
    /// </summary>
    public interface IPolyLine
    {
        /// <summary>
        /// Gets a boolean that specifies if the lines are rendered as poly-line (with connected segments).
        /// </summary>
        bool IsPolyLine { get; }

        /// <summary>
        /// Gets the miter limit for poly-line joints.
        /// </summary>
        float MiterLimit { get; }
    }
}
