using System;
using System.Text;
using Elvozo.Cameras;
using System.Windows.Media.Media3D;
using Elvozo.Visuals;
using Elvozo.Utilities;

namespace Elvozo.Animation;

/// <summary>
/// CameraAnimation class contains tracks used to animate camera movement, rotation and distance.
/// </summary>
public class CameraAnimationNode : AnimationNodeBase
{
    private BaseCamera _camera;

    /// <summary>
    /// Gets the time at which the first frame for this animation node is played.
    /// </summary>
    public override double FirstFrameNumber
    {
        get { return Math.Min(Math.Min(Math.Min(CameraWidthTrack.FirstFrame, RotationTrack.FirstFrame), PositionTrack.FirstFrame), DistanceTrack.FirstFrame); }
    }

    /// <summary>
    /// Gets the time at which the last frame for this animation node is played.
    /// </summary>
    public override double LastFrameNumber
    {
        get { return Math.Max(Math.Max(Math.Max(CameraWidthTrack.LastFrame, RotationTrack.LastFrame), PositionTrack.LastFrame), DistanceTrack.LastFrame); }
    }

    /// <summary>
    /// Gest the camera that this animation node animates.
    /// </summary>
    public BaseCamera Camera
    {
        get { return _camera; }
        private set { _camera = value; }
    }

    /// <summary>
    /// Gets a CameraRotationTrack object containing the rotation keys that will update the camera's Heading, Attitude and Bank.
    /// </summary>
    public CameraRotationTrack RotationTrack { get; private set; }
        
    /// <summary>
    /// Gets a Position3DTrack object containing the position keys that will update the camera's Position or TargetPosition.
    /// </summary>
    public Position3DTrack PositionTrack { get; private set; }

    /// <summary>
    /// Gets a DoubleTrack object containing the distance keys that will update the camera's Distance.
    /// </summary>
    /// <remarks>
    /// Note that distance animation does not work with FirstPersonCamera because it has no Distance property.
    /// </remarks>
    public DoubleTrack DistanceTrack { get; private set; }

    /// <summary>
    /// Gets a DoubleTrack object containing the camera width keys that will update the camera's CameraWidth (see OrthographicCamera) or FieldOfView (see PerspectiveCamera).
    /// </summary>
    public DoubleTrack CameraWidthTrack { get; private set; }

    #region Constructor and private fields
    /// <summary>
    /// Initializes a new instance of the CameraAnimationNode class with the specified camera.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">camera</exception>
    /// <param name="camera">Animated camera.</param>
    public CameraAnimationNode(BaseCamera camera)
    {
        if (camera is null)
            throw new ArgumentNullException(nameof(camera));

        Camera = camera;

        RotationTrack       = new CameraRotationTrack();
        PositionTrack       = new Position3DTrack();
        DistanceTrack       = new DoubleTrack();
        CameraWidthTrack    = new DoubleTrack();
    }
    #endregion


    #region GoToKeyFrame

    /// <summary>
    /// This method is called from AnimationController and moves the animation to the specified frame.
    /// </summary>
    /// <remarks>
    /// This method is called from AnimationController.
    /// </remarks>
    public override void GoToFrame(double frameNumber)
    {
        bool isNewRotation;
        double heading, attitude, bank;
        if (RotationTrack.KeysCount > 0)
        {
            RotationTrack.GetRotationForFrame(frameNumber, out heading, out attitude, out bank);
            isNewRotation = true;
        }
        else
        {
            heading     = 0;
            attitude    = 0;
            bank        = 0;
            isNewRotation = false;
        }


        bool isNewPosition;
        Point3D position;
        if (PositionTrack.KeysCount > 0)
        {
            position = PositionTrack.GetPositionForFrame(frameNumber);
            isNewPosition = true;
        }
        else
        {
            position = new Point3D();
            isNewPosition = false;
        }

        bool isNewDistance;
        double distance;
        if (DistanceTrack.KeysCount > 0)
        {
            distance      = DistanceTrack.GetDoubleValueForFrame(frameNumber);
            isNewDistance = true;
        }
        else
        {
            distance = 0;
            isNewDistance = false;
        }

        bool isNewWidth;
        double width;
        if (CameraWidthTrack.KeysCount > 0)
        {
            width = CameraWidthTrack.GetDoubleValueForFrame(frameNumber);
            isNewWidth = true;
        }
        else
        {
            width = 0;
            isNewWidth = false;
        }

        if (isNewRotation || isNewPosition || isNewDistance || isNewWidth)
        {
            // A new key was found (we can call this multiple times because if we are in ProgressiveAnimation and getting the same key we do not have to update the camera)
            Camera.BeginInit();

            if (isNewPosition)
            {
                if (Camera is TargetPositionCamera targetPositionCamera)
                    targetPositionCamera.TargetPosition = position;
                
                else if (Camera is FirstPersonCamera firstPersonCamera)
                    firstPersonCamera.Position = position;
                
                else if (Camera is FreeCamera freeCamera)
                    freeCamera.CameraPosition = position;
            }

            if (isNewDistance)
            {
                if (Camera is BaseTargetPositionCamera baseTargetPositionCamera)
                {
                    baseTargetPositionCamera.Distance = distance;
                }
                else if (Camera is FreeCamera freeCamera)
                {
                    // Set the position on the current osition direction with the new distance
                    var distanceVector = freeCamera.CameraPosition - freeCamera.TargetPosition;
                    distanceVector.Normalize();

                    Point3D newPosition = freeCamera.TargetPosition + (distance * distanceVector);
                    freeCamera.CameraPosition = newPosition;
                }
            }

            if (isNewRotation)
            {
                if (Camera is SphericalCamera sphericalCamera)
                {
                    sphericalCamera.Heading  = heading;
                    sphericalCamera.Attitude = attitude;
                    sphericalCamera.Bank     = bank;
                }
                else if (Camera is FreeCamera freeCamera)
                {
                    // We have to calculate CameraPosition and UpDirecion

                    Vector3D standardUpVector, viewDirection;
                    CameraUtils.CalculateCameraDirections(heading, attitude, bank, out viewDirection, out standardUpVector);

                    double currentDistance;
                    if (isNewDistance)
                        currentDistance = distance; // We have already updated the position on the current position direction
                    else
                        currentDistance = (freeCamera.CameraPosition - freeCamera.TargetPosition).Length;

                    Point3D newPosition = freeCamera.TargetPosition - currentDistance * viewDirection;
                    freeCamera.CameraPosition = newPosition;
                    freeCamera.UpDirection = standardUpVector;
                }
            }

            if (isNewWidth)
                Camera.CameraWidth = width;

            Camera.EndInit();
        }
    }
    #endregion

    /// <summary>
    /// GetDumpString returns the camera animation node description string.
    /// </summary>
    /// <returns>a string that describes the current camera animation node</returns>
    public override string GetDumpString()
    {
        var sb = new StringBuilder();

        var type = GetType();
        sb.Append(type.Name).AppendLine(":");
        sb.Append("RotationTrack: ").AppendLine(RotationTrack.GetDumpString());
        sb.Append("PositionTrack: ").AppendLine(PositionTrack.GetDumpString());
        sb.Append("DistanceTrack: ").AppendLine(DistanceTrack.GetDumpString());
        sb.Append("CameraWidthTrack: ").AppendLine(CameraWidthTrack.GetDumpString());

        return sb.ToString();
    }
}
