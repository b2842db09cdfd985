namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// ILinePattern is implemented by line materials that can render a line pattern.
    /// </summary>
    public interface ILinePattern
    {
        /// <summary>
        /// Gets the line pattern (bits of the 16 bit value define the pattern; 0xFFFF renders a full line).
        /// </summary>
        int LinePattern { get; }

        /// <summary>
        /// Gets the scale of the line pattern.
        /// </summary>
        float LinePatternScale { get; }

        /// <summary>
        /// Gets the offset of the line pattern.
        /// </summary>
        float LinePatternOffset { get; }
    }
}
