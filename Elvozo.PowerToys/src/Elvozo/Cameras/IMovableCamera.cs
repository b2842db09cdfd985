namespace Elvozo.Cameras;

/// <summary>
/// Defines methods that are implemented by Elvozo.PowerToys cameras
/// </summary>
public interface IMovableCamera
{
    /// <summary>
    /// This method moves the camera's position forward by specified distance.
    /// </summary>
    /// <param name="distance">distance</param>
    void MoveForward(double distance);
    /// <summary>
    /// This method moves the camera's position backward by specified distance.
    /// </summary>
    /// <param name="distance">distance</param>
    void MoveBackward(double distance);

    /// <summary>
    /// This method moves the camera's position right by specified distance.
    /// </summary>
    /// <param name="distance">distance</param>
    void MoveRight(double distance);

    /// <summary>
    /// This method moves the camera's position left by specified distance.
    /// </summary>
    /// <param name="distance">distance</param>
    void MoveLeft(double distance);

    /// <summary>
    /// This method moves the camera's position up by specified distance.
    /// </summary>
    /// <param name="distance">distance</param>
    void MoveUp(double distance);

    /// <summary>
    /// This method moves the camera's position down by specified distance.
    /// </summary>
    /// <param name="distance">distance</param>
    void MoveDown(double distance);
}
