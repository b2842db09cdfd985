namespace Elvozo.DirectX
{
    /// <summary>
    /// Defines the quality of the shaders that are used to render the objects.
    /// The values are ordered: a bigger value means a higher quality.
    /// </summary>
    public enum ShaderQuality
    {
        /// <summary>
        /// The shader quality is not set (the quality of the DXScene is used).
        /// </summary>
        Default = 0,

        /// <summary>
        /// Low quality
        /// </summary>
        Low,

        /// <summary>
        /// Normal quality
        /// </summary>
        Normal,

        /// <summary>
        /// High quality
        /// </summary>
        High,

        /// <summary>
        /// Very high quality
        /// </summary>
        VeryHigh,

        /// <summary>
        /// The lowest quality that uses per-pixel lighting.
        /// </summary>
        PerPixelShaderQuality = High
    }
}
