namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IZBufferStateMaterial is implemented by materials that define how the depth buffer is used.
    /// </summary>
    public interface IZBufferStateMaterial
    {
        /// <summary>
        /// Gets a boolean that specifies if the depth buffer is read (depth test).
        /// </summary>
        bool ReadZBuffer { get; }

        /// <summary>
        /// Gets a boolean that specifies if the depth values are written to the depth buffer.
        /// </summary>
        bool WriteZBuffer { get; }
    }
}
