namespace Elvozo.DirectX.Cameras
{
    /// <summary>
    /// Defines the type of the camera projection.
    /// </summary>
    public enum ProjectionType
    {
        /// <summary>
        /// Perspective projection
        /// </summary>
        Perspective,

        /// <summary>
        /// Orthographic projection
        /// </summary>
        Orthographic
    }
}
