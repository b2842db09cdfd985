using System.Globalization;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation;

/// <summary>
/// The CameraRotationKeyFrame class represents one frame in the CameraRotationTrack collection.
/// </summary>
public sealed class CameraRotationKeyFrame : KeyFrameBase
{
    /// <summary>
    /// Camera Heading angle (rotation arround the Up vector).
    /// </summary>
    public double Heading;

    /// <summary>
    /// Camera Attitude angle (the up/down angle).
    /// </summary>
    public double Attitude;

    /// <summary>
    /// Camera Bank angle (the rotation arround the camera's view direction - for example for flight simulator camera).
    /// </summary>
    public double Bank;


    /// <summary>
    /// Creates a new KeyRotationFrame at specified FrameNumber. Heading, Attitude and Bank are set to 0.
    /// </summary>
    /// <param name="frameNumber">camera rotation frame number</param>
    public CameraRotationKeyFrame(double frameNumber) : base(frameNumber)
    {
    }

    /// <summary>
    /// Creates a new KeyRotationFrame at specified FrameNumber with the specified Heading and Attitude angles.
    /// </summary>
    /// <param name="frameNumber">camera rotation frame number</param>
    /// <param name="heading">Camera Heading angle (rotation arround the Up vector).</param>
    /// <param name="attitude">Camera Attitude angle (the up/down angle).</param>
    public CameraRotationKeyFrame(double frameNumber, double heading, double attitude) : base(frameNumber)
    {
        Heading     = heading;
        Attitude    = attitude;
    }

    /// <summary>
    /// Creates a new KeyRotationFrame at specified FrameNumber with the specified Heading, Attitude and Bank angles.
    /// </summary>
    /// <param name="frameNumber">camera rotation frame number</param>
    /// <param name="heading">Camera Heading angle (rotation arround the Up vector).</param>
    /// <param name="attitude">Camera Attitude angle (the up/down angle).</param>
    /// <param name="bank">Camera Bank angle (the rotation arround the camera's view direction - for example for flight simulator camera).</param>
    public CameraRotationKeyFrame(double frameNumber, double heading, double attitude, double bank) : base(frameNumber)
    {
        Heading     = heading;
        Attitude    = attitude;
        Bank        = bank;
    }

    /// <summary>
    /// ToString returns a string representation of the KeyRotationFrame.
    /// </summary>
    /// <returns>The CameraRotationKeyFrame in the string format.</returns>
    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "CameraRotationKeyFrame: FrameNumber={0}; H={1:0.0}; A={2:0.0}; B={3:0.0}", FrameNumber, Heading, Attitude, Bank);
    }
}
