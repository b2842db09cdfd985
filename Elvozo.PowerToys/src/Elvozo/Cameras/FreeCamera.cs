/*
 * Keeps a free-moving camera as three dependency properties (eye point, target point and up
 * direction) and writes them onto a WPF ProjectionCamera in UpdateCamera, adding Offset to the eye
 * point and forcing the up vector perpendicular to the view. A change to any of the three goes
 * through OnPreviewCameraChanged, which either reverts it or calls TryToUpdate. Rotations are
 * computed by GetRotatedCamera. The result is either assigned at once or animated by RotateTo,
 * which places a FreeCameraAnimationNode on the shared AnimationController. FitIntoView moves the
 * camera along its current view line to a computed distance, and defers itself through
 * _onIsValidChanged until the camera becomes valid.
 */
using Elvozo.Animation;
using Elvozo.Utilities;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Media3D;
using Transform3D = System.Windows.Media.Media3D.Transform3D;
using Visual3D = System.Windows.Media.Media3D.Visual3D;

namespace Elvozo.Cameras;

/// <summary>
/// The pose is stored as points and a vector, not as angles; the angle-based methods convert to
/// these properties before storing anything.
/// </summary>
public class FreeCamera : BaseCamera, IMovableCamera, IFitIntoViewCamera
{
    /// <summary>
    /// The eye point without Offset. It, TargetPosition and UpDirection share the change callback
    /// OnPreviewCameraChanged.
    /// </summary>
    public static readonly DependencyProperty CameraPositionProperty =
        DependencyProperty.Register("CameraPosition", typeof(Point3D), typeof(FreeCamera), new PropertyMetadata(new Point3D(0, 0, 0), OnPreviewCameraChanged));

    public static readonly DependencyProperty TargetPositionProperty =
        DependencyProperty.Register("TargetPosition", typeof(Point3D), typeof(FreeCamera), new PropertyMetadata(new Point3D(0, 0, 0), OnPreviewCameraChanged));

    public static readonly DependencyProperty UpDirectionProperty =
        DependencyProperty.Register("UpDirection", typeof(Vector3D), typeof(FreeCamera), new PropertyMetadata(new Vector3D(0, 1, 0), OnPreviewCameraChanged));

    /// <summary>
    /// When null, GetRotatedCamera keeps the target fixed and swings the camera around it. When
    /// set, both points are rotated around this position. It registers no change callback, so
    /// setting it alone does not refresh the camera.
    /// </summary>
    public static readonly DependencyProperty RotationCenterPositionProperty =
        DependencyProperty.Register("RotationCenterPosition", typeof(Point3D?), typeof(FreeCamera));

    /// <summary>
    /// When set, it replaces UpDirection as the heading axis in GetRotatedCamera. IsValid checks it
    /// for NaN only when it has a value.
    /// </summary>
    public static readonly DependencyProperty RotationUpAxisProperty =
       DependencyProperty.Register("RotationUpAxis", typeof(Vector3D?), typeof(FreeCamera));

    public Point3D CameraPosition
    {
        get => (Point3D)GetValue(CameraPositionProperty);
        set => SetValue(CameraPositionProperty, value);
    }

    public Point3D TargetPosition
    {
        get => (Point3D)GetValue(TargetPositionProperty);
        set => SetValue(TargetPositionProperty, value);
    }

    public Vector3D UpDirection
    {
        get => (Vector3D)GetValue(UpDirectionProperty);
        set => SetValue(UpDirectionProperty, value);
    }

    public Point3D? RotationCenterPosition
    {
        get => (Point3D?)GetValue(RotationCenterPositionProperty);
        set => SetValue(RotationCenterPositionProperty, value);
    }

    public Vector3D? RotationUpAxis
    {
        get => (Vector3D?)GetValue(RotationUpAxisProperty);
        set => SetValue(RotationUpAxisProperty, value);
    }

    /// <summary>
    /// Set while OnPreviewCameraChanged restores an old value, so that the nested change callback
    /// returns at once instead of reprocessing the restored value.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isPropertyUpdating;

    /// <summary>
    /// Cached between GetRotatedCamera calls. It is created together with _quaternionRotation on
    /// the first call without a rotation center; later calls only update the quaternion and the
    /// center.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private RotateTransform3D? _rotateTransform;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private QuaternionRotation3D? _quaternionRotation;

    /// <summary>
    /// A pending FitIntoView retry stored when the camera was not yet valid. OnIsValidChanged runs
    /// it and clears it. A second deferred FitIntoView replaces a pending one.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Action? _onIsValidChanged;

    internal override string GetInfoImageName() => "";

    /// <summary>
    /// The base check runs first. The component checks run only when it passes and
    /// checkAllProperties is true, and among them only NaN components make the camera invalid.
    /// </summary>
    public override bool IsValid(bool checkAllProperties = true)
    {
        bool isValid = base.IsValid(checkAllProperties);

        if (isValid && checkAllProperties)
        {
            var cameraPosition = CameraPosition;
            var targetPosition = TargetPosition;
            var upDirection = UpDirection;

            isValid &= (!double.IsNaN(cameraPosition.X) && !double.IsNaN(cameraPosition.Y) && !double.IsNaN(cameraPosition.Z) &&
                        !double.IsNaN(targetPosition.X) && !double.IsNaN(targetPosition.Y) && !double.IsNaN(targetPosition.Z) &&
                        !double.IsNaN(upDirection.X) && !double.IsNaN(upDirection.Y) && !double.IsNaN(upDirection.Z));

            var rotationUpAxis = RotationUpAxis;
            if (rotationUpAxis.HasValue)
            {
                isValid &= (!double.IsNaN(rotationUpAxis.Value.X) && !double.IsNaN(rotationUpAxis.Value.Y) && !double.IsNaN(rotationUpAxis.Value.Z));
            }
        }

        return isValid;
    }

    // From http://www.codeproject.com/Articles/16595/Moving-a-camera-the-Quake-way
    // or http://stackoverflow.com/questions/5188561/euler-angles-from-rotation-matrix
    public void SetCameraPosition(double heading, double attitude, double bank, double distance)
    {
        // The target stays fixed and the camera is placed distance units back along the look
        // direction. For example, target (0,0,0), look direction (0,0,-1) and distance 10 give a
        // camera at (0,0,10).
        CameraUtils.CalculateCameraDirections(heading, attitude, bank, out var lookDirection, out var upDirection);

        CameraPosition = TargetPosition - lookDirection * distance;
        UpDirection = upDirection;
    }

    public void SetTargetPosition(double heading, double attitude, double bank, double distance)
    {
        CameraUtils.CalculateCameraDirections(heading, attitude, bank, out var lookDirection, out var upDirection);

        // The reverse of SetCameraPosition: the camera stays fixed and the target is placed
        // distance units ahead along the look direction.
        TargetPosition = CameraPosition + lookDirection * distance;
        UpDirection = upDirection;
    }

    /// <summary>
    /// Both short overloads apply the rotation immediately; this one also uses no bank change.
    /// </summary>
    public override void RotateCamera(double headingChange, double attitudeChange)
    {
        RotateCamera(headingChange, attitudeChange, 0, animationDurationInMilliseconds: 0);
    }

    public virtual void RotateCamera(double headingChange, double attitudeChange, double bankChange)
    {
        RotateCamera(headingChange, attitudeChange, bankChange, animationDurationInMilliseconds: 0);
    }

    // rotated around cameraPosition and targetPosition
    public virtual void RotateCamera(double headingChange, double attitudeChange, double bankChange, 
                                     int animationDurationInMilliseconds,
                                     Func<double, double>? easingFunction = null, 
                                     FreeCameraAnimationNode.FreeCameraAnimationTypes animationType = FreeCameraAnimationNode.FreeCameraAnimationTypes.SphericalInterpolation)
    {
        // This is the same method that is used inside the animation
        GetRotatedCamera(CameraPosition, TargetPosition, UpDirection, Offset, 
                         headingChange, attitudeChange, bankChange,
                         out var rotatedCameraPosition, 
                         out var rotatedTargetPosition,
                         out var rotatedUpDirection);

        // Check if we need to animate the rotation
        if (animationDurationInMilliseconds > 0)
        {
            // Only the final pose is passed on; the properties keep their current values until the
            // animation drives them.
            RotateTo(rotatedCameraPosition, rotatedTargetPosition, rotatedUpDirection, 
                     animationDurationInMilliseconds,
                     easingFunction,
                     animationType);
            return;
        }

        // Do not animate, just change the values
        BeginInit();

        // Each assignment passes through OnPreviewCameraChanged, which may revert that single
        // value.
        CameraPosition = rotatedCameraPosition;
        TargetPosition = rotatedTargetPosition;
        UpDirection    = rotatedUpDirection;

        EndInit();
    }


    /// <summary>
    /// Outputs are in the same space as the inputs, without cameraOffset. The offset is added first
    /// so that rotation happens around the rendered positions, then it is removed again. Heading
    /// turns around RotationUpAxis or the up direction, attitude turns around the camera's right
    /// vector, and bank turns around the look direction. The cached rotate transform fields are
    /// modified as a side effect.
    /// </summary>
    public void GetRotatedCamera(Point3D initialCameraPosition,
                                 Point3D initialTargetPosition,
                                 Vector3D initialUpDirection,
                                 Vector3D cameraOffset, 
                                 double headingChange, 
                                 double attitudeChange, 
                                 double bankChange,
                                 out Point3D rotatedCameraPosition,
                                 out Point3D rotatedTargetPosition,
                                 out Vector3D rotatedUpDirection)
    {
        // rotating camera direction
        if (double.IsNaN(headingChange))
            headingChange = 0;
        // NaN changes count as no rotation, so a NaN never reaches the quaternions.
        if (double.IsNaN(attitudeChange))
            attitudeChange = 0;
        if (double.IsNaN(bankChange))
            bankChange = 0;


        Point3D cameraPositionPos = initialCameraPosition + cameraOffset;
        Point3D targetPositionPos = initialTargetPosition + cameraOffset;
        Vector3D lookDirection    = targetPositionPos - cameraPositionPos;
            

        // The length is kept so that the rotated unit direction can later be scaled back to the
        // original camera-target distance.
        double lookDirectionLength = lookDirection.Length;

        lookDirection /= lookDirectionLength;

        Vector3D rightDirection = Vector3D.CrossProduct(lookDirection, initialUpDirection); // get horizontal direction to initialUpDirection - this will change the pitch! - and is normalized
        if (rightDirection.LengthSquared < 0.00001) // if lookDirection and initialUpDirection are on the same direction, then we just get up a little
            rightDirection = Vector3D.CrossProduct(initialUpDirection, initialUpDirection + new Vector3D(0, 0, 1));

        rightDirection.Normalize();

        // Vector3D is a struct, so normalizing this copy leaves initialUpDirection untouched for
        // the later transform.
        Vector3D upDirection = RotationUpAxis ?? initialUpDirection;
        upDirection.Normalize();

        // WPF Quaternion takes its angle in degrees, so every change value here is in degrees.
        // Heading is negated before it is applied.
        Quaternion headingQuaternion = new Quaternion(upDirection, -headingChange);  // this is horizontal change  - normally we would need to multiply only the initialUpDirection - but we multply lookDirection so we get animation from point to point
        Quaternion attitudeQuaternion = new Quaternion(rightDirection, attitudeChange); // this is vertical change - normally we would need to multiply only the right direction - but we multply lookDirection so we get animation from point to point

        // Join the quaternions so that the rotations are accumulated (multiing rotations)
        Quaternion rotationQuaternion = Quaternion.Multiply(headingQuaternion, attitudeQuaternion);

        // Bank is composed last, as heading × attitude × bank, and is skipped when it is zero so
        // the quaternion stays as built.
        if (!MathUtils.IsZero(bankChange))
        {
            var lookDirectionNormalized = lookDirection;
            lookDirectionNormalized.Normalize();

            var bankQuaternion = new Quaternion(lookDirectionNormalized, bankChange);

            rotationQuaternion = Quaternion.Multiply(rotationQuaternion, bankQuaternion);
        }


        // Without a rotation center, only the direction from target to camera is rotated, and the
        // target keeps its position.
        if (RotationCenterPosition == null)
        {
            // To get good results when we need to rotate around some specific position we can use RotateTransform3D
            // with specified position as rotation center

            if (_rotateTransform == null)
            {
                // The center is the target in offset space.
                _quaternionRotation = new QuaternionRotation3D(rotationQuaternion);
                _rotateTransform = new RotateTransform3D(_quaternionRotation, targetPositionPos);
            }
            else
            {
                // _quaternionRotation is always created in the same branch as _rotateTransform, so
                // it is non-null here.
                _quaternionRotation!.Quaternion = rotationQuaternion;
                _rotateTransform.CenterX = targetPositionPos.X;
                _rotateTransform.CenterY = targetPositionPos.Y;
                _rotateTransform.CenterZ = targetPositionPos.Z;
            }

            lookDirection = _rotateTransform.Transform(lookDirection);

            rotatedUpDirection = _rotateTransform.Transform(initialUpDirection);


            rotatedTargetPosition = initialTargetPosition;
            // Example with no offset, up (0,1,0), target at the origin, camera (0,0,10) and
            // headingChange 90: the look direction (0,0,-1) is rotated by -90° about Y to (1,0,0),
            // so the camera ends at (-10,0,0).
            rotatedCameraPosition = targetPositionPos - lookDirection * lookDirectionLength - cameraOffset;
        }
        else
        {
            // Moves the center to the origin, rotates both points and the up vector, then moves
            // them back. The target therefore also moves unless it equals the center.
            Vector3D rotationCenterPositionVector = new Vector3D(RotationCenterPosition.Value.X, RotationCenterPosition.Value.Y, RotationCenterPosition.Value.Z);

            targetPositionPos -= rotationCenterPositionVector;
            cameraPositionPos -= rotationCenterPositionVector;

            Matrix3D m = Matrix3D.Identity;
            m.Rotate(rotationQuaternion);

            rotatedUpDirection = m.Transform(initialUpDirection);

            targetPositionPos = m.Transform(targetPositionPos);
            cameraPositionPos = m.Transform(cameraPositionPos);

            targetPositionPos += rotationCenterPositionVector;
            cameraPositionPos += rotationCenterPositionVector;

            // Removes the offset added at the start, so the outputs match the space of the inputs.
            rotatedTargetPosition = targetPositionPos - cameraOffset;
            rotatedCameraPosition = cameraPositionPos - cameraOffset;
        }
    }

    public virtual void RotateTo(Point3D targetCameraPosition, Vector3D targetUpDirection,
                                 int animationDurationInMilliseconds = 0,
                                 Func<double, double>? easingFunction = null,
                                 FreeCameraAnimationNode.FreeCameraAnimationTypes animationType = FreeCameraAnimationNode.FreeCameraAnimationTypes.SphericalInterpolation)
    {
        // Keeps the current target and animates only the camera position and up direction.
        RotateTo(targetCameraPosition, TargetPosition, targetUpDirection, animationDurationInMilliseconds, easingFunction, animationType);
    }

    public virtual void RotateTo(Point3D targetCameraPosition, Point3D targetTargetPosition, Vector3D targetUpDirection,
                                 int animationDurationInMilliseconds = 0, 
                                 Func<double, double>? easingFunction = null,
                                 FreeCameraAnimationNode.FreeCameraAnimationTypes animationType = FreeCameraAnimationNode.FreeCameraAnimationTypes.SphericalInterpolation)
    {
        // One node with up to three tracks. A track receives keys only when its value differs from
        // the current one, so unchanged values are not animated.
        var animationNode = new FreeCameraAnimationNode(this);
        animationNode.AnimationType = animationType;

        // Duration is converted to frames. For example, 60 frames per second and 500 ms give 30
        // frames. A duration of 0 puts both keys on frame 0.
        var framesCount = (AnimationController.FramesPerSecond * animationDurationInMilliseconds) / 1000.0;


        if (CameraPosition != targetCameraPosition)
        {
            animationNode.CameraPositionTrack.Keys.Add(new Position3DKeyFrame(0, CameraPosition));
            animationNode.CameraPositionTrack.Keys.Add(new Position3DKeyFrame(framesCount, targetCameraPosition));

            animationNode.CameraPositionTrack.EasingFunction = easingFunction;
        }


        if (TargetPosition != targetTargetPosition)
        {
            animationNode.TargetPositionTrack.Keys.Add(new Position3DKeyFrame(0, TargetPosition));
            animationNode.TargetPositionTrack.Keys.Add(new Position3DKeyFrame(framesCount, targetTargetPosition));

            animationNode.TargetPositionTrack.EasingFunction = easingFunction;
        }

        if (UpDirection != targetUpDirection)
        {
            animationNode.UpDirectionTrack.Keys.Add(new Vector3DKeyFrame(0, UpDirection));
            animationNode.UpDirectionTrack.Keys.Add(new Vector3DKeyFrame(framesCount, targetUpDirection));

            animationNode.UpDirectionTrack.EasingFunction = easingFunction;
        }

        // The controller is shared, so any other animation nodes, including an earlier camera
        // animation, are dropped before this one starts.
        AnimationController.AnimationNodes.Clear();
        AnimationController.AnimationNodes.Add(animationNode);

        // Clear other animations
        AnimationController.AutoRepeat               = false;
        AnimationController.AutoReverse              = false;
        AnimationController.AutoStopAnimation        = true;

        AnimationController.StartAnimation(subscribeToRenderingEvent: true); // reset animation
    }


    protected override void BaseCreateFrom(Camera originalCamera)
    {
        // Only ProjectionCamera sources are copied. The target becomes Position + LookDirection,
        // so the camera-target distance equals the source LookDirection length. Other camera types
        // leave these properties unchanged.
        base.BaseCreateFrom(originalCamera);

        var sourceProjectionCamera = originalCamera as ProjectionCamera;

        if (sourceProjectionCamera != null)
        {
            CameraPosition = sourceProjectionCamera.Position;
            TargetPosition = sourceProjectionCamera.Position + sourceProjectionCamera.LookDirection;
            UpDirection    = sourceProjectionCamera.UpDirection;
        }
    }

    protected override void UpdateCamera(ProjectionCamera? cameraToUpdate)
    {
        // A frozen camera cannot be modified, so the update is skipped; it is also skipped while
        // the camera is disabled.
        if (cameraToUpdate == null || cameraToUpdate.IsFrozen || !IsEnabled)
            return;

        BeginCameraUpdate();

        base.UpdateCamera(cameraToUpdate);

        var cameraPosition = CameraPosition;

        // Offset moves only the rendered position. LookDirection comes from the un-offset points,
        // so an offset shifts the view without turning it.
        cameraToUpdate.Position = cameraPosition + Offset;

        var lookDirection = TargetPosition - cameraPosition;
        cameraToUpdate.LookDirection = lookDirection;

        // The stored UpDirection is not altered; only the value written to the WPF camera is made
        // perpendicular.
        cameraToUpdate.UpDirection = GetNormalizedUpDirection();

        EndCameraUpdate();
    }



    public Vector3D GetNormalizedUpDirection()
    {
        Vector3D lookDirection = TargetPosition - CameraPosition;
        Vector3D upDirection   = UpDirection;

        // Uses the current look direction from camera to target and the stored UpDirection.
        return GetNormalizedUpDirection(lookDirection, upDirection);
    }

    // When using WPF 3D camera need to have UpDirection that is perpendicular to LookDirection, 
    // else the camera does not work good
    public Vector3D GetNormalizedUpDirection(Vector3D lookDirection, Vector3D upDirection)
    {
        lookDirection.Normalize();
        upDirection.Normalize();

        // When up is already within 0.0001 of perpendicular, the normalized up is returned as is.
        // Otherwise up is rebuilt as right × look, a unit vector perpendicular to look. For
        // example, look (0,0,-1) and up (0,1,1) give right (1,0,0) and a new up of (0,1,0).
        if (Math.Abs(Vector3D.DotProduct(lookDirection, upDirection)) > 0.0001)
        {
            // Calculate new UpDirection from lookDirection

            // Calculate horizontal vector from LookDirection and initial UpDirection
            Vector3D rightDirection = Vector3D.CrossProduct(lookDirection, upDirection); // get horizontal direction to initialUpDirection - this will change the pitch! - and is normalized

            if (rightDirection.LengthSquared < 0.00001) // if lookDirection and initialUpDirection are on the same direction, then we just get up a little
                rightDirection = Vector3D.CrossProduct(upDirection, upDirection + new Vector3D(0, 0, 1));

            rightDirection.Normalize();

            upDirection = Vector3D.CrossProduct(rightDirection, lookDirection);
        }

        return upDirection;
    }


    /// <summary>
    /// A true result from the instance OnPreviewCameraChanged rejects the change, and the old value
    /// is written back under the _isPropertyUpdating guard. Any other result lets the change stand
    /// and calls TryToUpdate.
    /// </summary>
    private static void OnPreviewCameraChanged(DependencyObject d, DependencyPropertyChangedEventArgs n)
    {
        var freeCamera = (FreeCamera)d;

        if (freeCamera._isPropertyUpdating)
            return;

        if (freeCamera.OnPreviewCameraChanged(n))
        {
            // Reset the updated value
            freeCamera._isPropertyUpdating = true;
            freeCamera.SetValue(n.Property, n.OldValue);
            freeCamera._isPropertyUpdating = false;
        }
        else
        {
            freeCamera.TryToUpdate();
        }
    }


    #region FitIntoView methods

    /// <summary>
    /// Fits all children of TargetViewport3D. A missing viewport gets one Refresh attempt, and
    /// false is returned if it is still missing.
    /// </summary>
    public bool FitIntoView(Common.FitIntoViewType fitIntoViewType = Common.FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition = true,
                            double adjustmentFactor = 1.0,
                            bool waitUntilCameraIsValid = true)
    {
        if (TargetViewport3D == null)
        {
            Refresh(); // try update with current TargetViewport3D or TargetCamera
            if (TargetViewport3D == null)
            {
                return false;
            }
        }

        return FitIntoView(TargetViewport3D.Children, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }

    public bool FitIntoView(IList<Visual3D> visuals,
                            Common.FitIntoViewType fitIntoViewType = Common.FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition = true,
                            double adjustmentFactor = 1.0,
                            bool waitUntilCameraIsValid = true)
    {
        // Both refreshes run before the validity check and before the bounds are measured.
        Refresh();

        LinesUpdater.Instance.Refresh(doUpdateNow: true);

        if (!IsValid(checkAllProperties: true) && waitUntilCameraIsValid)
        {
            // The retry passes waitUntilCameraIsValid false, so it runs at most once and cannot
            // defer again.
            _onIsValidChanged = delegate { FitIntoView(visuals, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false); };
            SubscribeToIsValidChanged();

            return false;
        }

        var oldTargetPosition = TargetPosition;
        var lookDirection      = CameraPosition - TargetPosition;
        double oldLookDistance = lookDirection.Length;

        // The result is a camera width for orthographic cameras and a distance otherwise. It is
        // measured around the current target.
        double newCameraDistanceOrWidth = CalculateDistanceToFitBounds(null, visuals, fitIntoViewType, CameraType, adjustTargetPosition, TargetPosition, oldLookDistance, out var newTargetPosition);

        // support adjustmentFactor
        newCameraDistanceOrWidth *= adjustmentFactor;

        // A zero result leaves the camera unchanged and returns false.
        if (MathUtils.IsZero(newCameraDistanceOrWidth))
            return false;

        if (CameraType == CameraTypes.OrthographicCamera)
        {
            CameraWidth = newCameraDistanceOrWidth;

            // For orthographic cameras the first result becomes CameraWidth. A second pass as a
            // perspective camera gives the distance that places the camera; adjustmentFactor is
            // not applied to that distance.
            newCameraDistanceOrWidth = CalculateDistanceToFitBounds(null, visuals, Common.FitIntoViewType.CheckBounds, CameraTypes.PerspectiveCamera, adjustTargetPosition, oldTargetPosition, oldLookDistance, out _);
        }

        if (adjustTargetPosition)
        {
            // Offset and RotationCenterPosition are cleared so that later rotations center on the
            // new target.
            Offset               = new Vector3D();
            TargetPosition       = newTargetPosition;
            RotationCenterPosition = null;
        }

        var lookDirectionNormalized = CameraPosition - TargetPosition;
        lookDirectionNormalized.Normalize();

        // Keeps the viewing direction and replaces only the distance. For example, target (0,0,0),
        // camera (0,0,5), result 20 and factor 1.5 put the camera at (0,0,30).
        CameraPosition = TargetPosition + newCameraDistanceOrWidth * lookDirectionNormalized;

        Refresh();

        return true;
    }

    public bool FitIntoView(Rect3D bounds,
                            bool adjustTargetPosition = true,
                            double adjustmentFactor = 1.0,
                            bool waitUntilCameraIsValid = true)
    {
        // The eight corners of the box are fitted as points.
        var positions = new Point3DCollection(bounds.GetCorners());
        return FitIntoView(positions, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }
                            
    public bool FitIntoView(IList<Point3D> positions,
                            bool adjustTargetPosition = true,
                            double adjustmentFactor = 1.0,
                            bool waitUntilCameraIsValid = true)
    {
        Refresh();

        LinesUpdater.Instance.Refresh(doUpdateNow: true);

        if (!IsValid(checkAllProperties: true) && waitUntilCameraIsValid)
        {
            _onIsValidChanged = delegate { FitIntoView(positions, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false); };
            SubscribeToIsValidChanged();

            return false;
        }

        var oldTargetPosition = TargetPosition;
        var lookDirection      = CameraPosition - TargetPosition;
        double oldLookDistance = lookDirection.Length;

        // Points are always checked as individual positions, and measuring starts from the current
        // target; otherwise this works like the visuals overload.
        double newCameraDistanceOrWidth = CalculateDistanceToFitBounds(positions, null, Common.FitIntoViewType.CheckAllPositions, CameraType, adjustTargetPosition, oldTargetPosition, oldLookDistance, out var newTargetPosition);

        // support adjustmentFactor
        newCameraDistanceOrWidth *= adjustmentFactor;

        if (MathUtils.IsZero(newCameraDistanceOrWidth))
            return false;

        if (CameraType == CameraTypes.OrthographicCamera)
        {
            CameraWidth = newCameraDistanceOrWidth;

            newCameraDistanceOrWidth = CalculateDistanceToFitBounds(positions, null, Common.FitIntoViewType.CheckAllPositions, CameraTypes.PerspectiveCamera, adjustTargetPosition, oldTargetPosition, oldLookDistance, out _);
        }

        if (adjustTargetPosition)
        {
            Offset               = new Vector3D();
            TargetPosition       = newTargetPosition;
            RotationCenterPosition = null;
        }

        var lookDirectionNormalized = CameraPosition - TargetPosition;
        lookDirectionNormalized.Normalize();

        CameraPosition = TargetPosition + newCameraDistanceOrWidth * lookDirectionNormalized;

        Refresh();

        return true;
    }


    public double GetFitIntoViewDistanceOrCameraWidth(IList<Visual3D> visuals,
                                                      Common.FitIntoViewType fitIntoViewType, bool adjustTargetPosition,
                                                      out Point3D newTargetPosition)
    {
        var lookDirection = CameraPosition - TargetPosition;
        double lookDistance = lookDirection.Length;

        // The same measurement as FitIntoView, but the camera is not changed and adjustmentFactor
        // is not applied.
        return CalculateDistanceToFitBounds(null, visuals, fitIntoViewType, CameraType, adjustTargetPosition, TargetPosition, lookDistance, out newTargetPosition);
    }

    protected override void OnIsValidChanged(object? sender, EventArgs e)
    {
        if (_onIsValidChanged != null)
        {
            // Validity changes are ignored while the camera is still invalid. The retry runs once,
            // is cleared, and the subscription ends.
            if (IsValid(checkAllProperties: true))
            {
                _onIsValidChanged();
                _onIsValidChanged = null;

                UnsubscribeFromIsValidChanged();
            }
        }
    }

    #endregion

    #region Move methods

    public void MoveForward(double distance)
    {
        // In the strafe arguments, z is forward, x is right and y is up relative to the camera.
        StrafeCamera(0, 0, distance);
    }

    public void MoveBackward(double distance)
    {
        StrafeCamera(0, 0, -distance);
    }

    public void MoveRight(double distance)
    {
        StrafeCamera(distance, 0, 0);
    }

    public void MoveLeft(double distance)
    {
        StrafeCamera(-distance, 0, 0);
    }

    public void MoveUp(double distance)
    {
        StrafeCamera(0, distance, 0);
    }

    public void MoveDown(double distance)
    {
        StrafeCamera(0, -distance, 0);
    }

    protected virtual void StrafeCamera(double dx, double dy, double dz)
    {
        // The camera-relative offset is converted to a world vector from CurrentCamera.
        var strafeVector = ViewportMath.GetTranslationVector(dx, dy, dz, CurrentCamera);

        // Both points move by the same vector, so the look direction and distance are kept. Each
        // assignment triggers its own change callback.
        CameraPosition += strafeVector;
        TargetPosition += strafeVector;
    }

    #endregion
}
