namespace Elvozo.DirectX.Cameras
{
    /// <summary>
    /// IPerspectiveCamera is implemented by cameras with a perspective projection that is defined by the field of view.
    /// </summary>
    public interface IPerspectiveCamera : ICamera
    {
        /// <summary>
        /// Gets the horizontal field of view in degrees.
        /// </summary>
        float FieldOfView { get; }
    }
}
