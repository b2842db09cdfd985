namespace Elvozo.DirectX
{
    /// <summary>
    /// ILeftRightHandedCoordinateSystem is implemented by cameras that can use a right-handed or a left-handed coordinate system.
    /// </summary>
    public interface ILeftRightHandedCoordinateSystem
    {
        /// <summary>
        /// Gets a boolean that specifies if the right-handed coordinate system is used (otherwise left-handed).
        /// </summary>
        bool IsRightHandedCoordinateSystem { get; }
    }
}
