using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Animation;
using Elvozo.Common;
using Elvozo.Utilities;

namespace Elvozo.Cameras;

/// <summary>
/// TargetPositionCamera is based on <see cref="Elvozo.Cameras.SphericalCamera"/> but where camera has a target position 
/// instead of only the looking direction. The additional TargetPosition changes the way how Position is calculated.
/// </summary>
public class TargetPositionCamera : BaseTargetPositionCamera, IMovableCamera
{
    #region TargetPosition and RotationCenterPosition public properties

    /// <summary>
    /// TargetPosition represent a point at which the camera looks at.
    /// </summary>
    public Point3D TargetPosition
    {
        get { return GetTargetPosition(); }
        set { SetTargetPosition(value); }
    }

    /// <summary>
    /// RotationCenterPosition is optional point where the camera Heading, Attitude and Bank calculations are made.
    /// </summary>
    public Point3D? RotationCenterPosition
    {
        get { return (Point3D?)GetValue(RotationCenterPositionProperty); }
        set { SetValue(RotationCenterPositionProperty, value); }
    }

    #endregion

    #region Ctor and overrides

    /// <summary>
    /// Constructor
    /// </summary>
    public TargetPositionCamera()
    {
    }

    internal override string GetInfoImageName()
    {
        return nameof(Heading);
    }

    /// <summary>
    /// Create the camera from a given WPF camera
    /// </summary>
    protected override void BaseCreateFrom(Camera originalCamera)
    {
        base.BaseCreateFrom(originalCamera);

        var position = GetWPFCameraPosition(originalCamera);

        Vector3D lookDirection;
        Vector3D upDirection;
        GetWPFCameraDirections(originalCamera, out lookDirection, out upDirection);

        double lookDirectionLength = lookDirection.Length;
        if (MathUtils.IsOne(lookDirectionLength))
        {
            TargetPosition = position + (lookDirection * Distance); // distance is unchanged
        }
        else
        {
            Distance       = lookDirectionLength;
            TargetPosition = position +  lookDirection;
        }
    }


    /// <summary>
    /// Process the LookDirection DependencyProperty that will change the look direction of the camera.
    /// Override the function from base class to also handle RotationCenterPosition when set to non-null.
    /// </summary>
    /// <param name="headingChange">rotation speed on side axis in degrees</param>
    /// <param name="attitudeChange">rotation speed on the up/down axis in degrees</param>
    public override void RotateCamera(double headingChange, double attitudeChange)
    {
        if (double.IsNaN(headingChange))
            headingChange = 0;

        if (double.IsNaN(attitudeChange))
            attitudeChange = 0;

        var rotationCenterPosition = RotationCenterPosition;
        if (rotationCenterPosition == null)
        {
            // normal rotation
            base.RotateCamera(headingChange, attitudeChange);
            return;
        }


        var calcTargetPosition = TargetPosition + Offset;
        var rotationCenterPositionVector3D = rotationCenterPosition.Value.ToVector3D();


        var cameraPosition = GetCameraPosition();

        calcTargetPosition -= rotationCenterPositionVector3D;
        cameraPosition     -= rotationCenterPositionVector3D;


        var upDirection = UpDirection;
        upDirection.Normalize();

        var sideDir = Vector3D.CrossProduct(calcTargetPosition - cameraPosition, upDirection);
        sideDir.Normalize();

        var upDirectionQuaternion   = new Quaternion(Constants.UpVector,  -headingChange);
        var sideDirectionQuaternion = new Quaternion(sideDir, attitudeChange);
        var cumulativeQuaternion = upDirectionQuaternion * sideDirectionQuaternion;



        var rotationMatrix = Matrix3D.Identity;
        rotationMatrix.Rotate(cumulativeQuaternion);

        // Rotate also UpDirection, target position and cameraPosition around camera side axis
        upDirection        = rotationMatrix.Transform(upDirection);
        calcTargetPosition = rotationMatrix.Transform(calcTargetPosition);
        cameraPosition     = rotationMatrix.Transform(cameraPosition);

        // set new calcTargetPosition so that distance remain the same
        var cameraDir = calcTargetPosition - cameraPosition;
        cameraDir.Normalize();


        cameraPosition += rotationCenterPositionVector3D;

        var calcTargetPositionDist = (rotationCenterPosition.Value - cameraPosition).Length;

        calcTargetPosition = cameraPosition + (cameraDir * calcTargetPositionDist);


        double newHeading, newAttitude, newBank;
        CameraUtils.CalculateCameraAngles(cameraDir, upDirection, out newHeading, out newAttitude, out newBank);

        // Replace NaN with previous angles
        if (double.IsNaN(newHeading)) newHeading = Heading;
        if (double.IsNaN(newAttitude)) newAttitude = Attitude;
        if (double.IsNaN(newBank)) newBank = Bank;


        BeginInit();
        Heading        = newHeading;
        Attitude       = newAttitude;
        Bank           = newBank;
        TargetPosition = calcTargetPosition - Offset;
        Distance       = calcTargetPositionDist;
        EndInit();
    }

    #endregion

    #region IMovableCamera implementation

    /// <summary>
    /// Moves the camera forward for a distance. 
    /// This is the same as calling StrafeCamera(0, 0, distance)
    /// </summary>
    /// <param name="distance">distance to move</param>
    public void MoveForward(double distance)
    {
        StrafeCamera(0, 0, distance);
    }


    /// <summary>
    /// Moves the camera backward for a distance. 
    /// This is the same as calling StrafeCamera(0, 0, -distance)
    /// </summary>
    /// <param name="distance">distance to move</param>
    public void MoveBackward(double distance)
    {
        StrafeCamera(0, 0, -distance);
    }


    /// <summary>
    /// Moves the camera right for a distance. 
    /// This is the same as calling StrafeCamera(distance, 0, 0)
    /// </summary>
    /// <param name="distance">distance to move</param>
    public void MoveRight(double distance)
    {
        StrafeCamera(distance, 0, 0);
    }


    /// <summary>
    /// Moves the camera left for a distance. 
    /// This is the same as calling StrafeCamera(-distance, 0, 0)
    /// </summary>
    /// <param name="distance">distance to move</param>
    public void MoveLeft(double distance)
    {
        StrafeCamera(-distance, 0, 0);
    }

    /// <summary>
    /// Moves the camera up for a distance. 
    /// This is the same as calling StrafeCamera(0, distance, 0)
    /// </summary>
    /// <param name="distance">distance to move</param>
    public void MoveUp(double distance)
    {
        StrafeCamera(0, distance, 0);
    }


    /// <summary>
    /// Moves the camera down for a distance. 
    /// This is the same as calling StrafeCamera(0, -distance, 0)
    /// </summary>
    /// <param name="distance">distance to move</param>
    public void MoveDown(double distance)
    {
        StrafeCamera(0, -distance, 0);
    }

    #endregion

    #region StrafeCamera
    /// <summary>
    /// StrafeCamera method will change the position of the camera by the given values (on x, y and z axis) relative to the camera.
    /// With specifying dx only, the method acts as MoveCameraSide, with specifying dz only - as MoveCameraDirection.
    /// </summary>
    /// <param name="dx">distance to move in camera x axis (camera side axis)</param>
    /// <param name="dy">distance to move in world y axis (world up-down axis)</param>
    /// <param name="dz">distance to move in camera z axis (camera direction axis)</param>
    /// <seealso cref="MoveForward"/>
    /// <seealso cref="MoveBackward"/>
    /// <seealso cref="MoveLeft"/>
    /// <seealso cref="MoveRight"/>
    /// <seealso cref="MoveUp"/>
    /// <seealso cref="MoveDown"/>
    protected virtual void StrafeCamera(double dx, double dy, double dz)
    {
        var moveVector = ViewportMath.GetTranslationVector(dx, dy, dz, CurrentCamera);

        MoveCamera(moveVector); // change position of the camera
    }
    #endregion

    #region MoveCamera
    /// <summary>
    /// Move camera by adding moveVector form the current camera Positon value.
    /// </summary>
    /// <param name="moveVector">vector that will be added tothe current camera Position</param>
    public void MoveCamera(Vector3D moveVector)
    {
        TargetPosition += moveVector;
    }
    #endregion

    #region MoveTargetPositionTo
    /// <summary>
    /// Animate TargetPosition to specified position.
    /// </summary>
    /// <param name="finalTargetPosition">position where the camera will be moved</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds.</param>
    /// <param name="easingFunction">optional easing function that will be called with (currentTime / total) and should return new value between 0 and 1</param>
    public void MoveTargetPositionTo(Point3D finalTargetPosition, int animationDurationInMilliseconds, Func<double, double>? easingFunction = null)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            TargetPosition = finalTargetPosition;
            return;
        }


        if (AnimationController.IsAnimating)
            AnimationController.StopAnimation();

        if (IsRotating)
            StopRotation();


        NormalizeAngles(true);
  

        var cameraAnimationNode = new Animation.CameraAnimationNode(this);
        
        cameraAnimationNode.PositionTrack.Keys.Add(new Animation.Position3DKeyFrame(        0, TargetPosition));
        cameraAnimationNode.PositionTrack.Keys.Add(new Animation.Position3DKeyFrame(AnimationController.FramesPerSecond * animationDurationInMilliseconds / 1000.0, finalTargetPosition));
        cameraAnimationNode.PositionTrack.EasingFunction = easingFunction;
                
        AnimationController.AnimationNodes.Clear();
        AnimationController.AnimationNodes.Add(cameraAnimationNode);
        AnimationController.AutoRepeat      = false;
        AnimationController.AutoReverse     = false;
        AnimationController.AutoStopAnimation = true;

        AnimationController.StartAnimation(subscribeToRenderingEvent: true);
    }


    /// <summary>
    /// Animate all camera properties (TargetPosition, distance and CameraWidth)
    /// </summary>
    /// <param name="finalTargetPosition">position where the camera will be moved</param>
    /// <param name="finalDistance">distance where the camera will be moved away from the target position</param>
    /// <param name="finalCameraWidth">camera width that will be set at the end of the camera animation</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds.</param>
    /// <param name="easingFunction">optional easing function that will be called with (currentTime / total) and should return new value between 0 and 1</param>
    public void AnimateTo(Point3D finalTargetPosition, double finalDistance, double finalCameraWidth, int animationDurationInMilliseconds, Func<double, double>? easingFunction = null)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            TargetPosition = finalTargetPosition;
            Distance       = finalDistance;
            CameraWidth    = finalCameraWidth;
            return;
        }


        if (AnimationController.IsAnimating)
            AnimationController.StopAnimation();

        if (IsRotating)
            StopRotation();

        NormalizeAngles(true);
                

        var frames = AnimationController.FramesPerSecond * animationDurationInMilliseconds / 1000.0;
            
        var cameraAnimationNode = new Animation.CameraAnimationNode(this);
        
        cameraAnimationNode.PositionTrack.Keys.Add(new Position3DKeyFrame(        0, TargetPosition));
        cameraAnimationNode.PositionTrack.Keys.Add(new Position3DKeyFrame(frames, finalTargetPosition));
        cameraAnimationNode.PositionTrack.EasingFunction = easingFunction;

        cameraAnimationNode.DistanceTrack.Keys.Add(new DoubleKeyFrame(       0, Distance));
        cameraAnimationNode.DistanceTrack.Keys.Add(new DoubleKeyFrame(frames, finalDistance));
        cameraAnimationNode.DistanceTrack.EasingFunction = easingFunction;

        cameraAnimationNode.CameraWidthTrack.Keys.Add(new DoubleKeyFrame(       0, CameraWidth));
        cameraAnimationNode.CameraWidthTrack.Keys.Add(new DoubleKeyFrame(frames, finalCameraWidth));
        cameraAnimationNode.CameraWidthTrack.EasingFunction = easingFunction;

        AnimationController.AnimationNodes.Clear();
        AnimationController.AnimationNodes.Add(cameraAnimationNode);
        AnimationController.AutoRepeat        = false;
        AnimationController.AutoReverse       = false;
        AnimationController.AutoStopAnimation = true;

        AnimationController.StartAnimation(subscribeToRenderingEvent: true);
    }
    #endregion


    /// <summary>
    /// RotationCenterPosition DependencyProperty
    /// </summary>
    public static readonly DependencyProperty RotationCenterPositionProperty = DependencyProperty.Register(nameof(RotationCenterPosition), typeof(Point3D?), typeof(TargetPositionCamera));
}
