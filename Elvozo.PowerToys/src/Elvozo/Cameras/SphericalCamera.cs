using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Elvozo.Cameras;

/// <summary>
/// Camera that has a standard view direction in Z direction and can change look direction using Heading, Attitude and Bank properties.
/// </summary>
public class SphericalCamera : BaseCamera
{
    #region ctor
    /// <summary>
    /// Constructor
    /// </summary>
    public SphericalCamera()
    {
    }
    #endregion

    static SphericalCamera()
    {
        var ownerType = typeof(SphericalCamera);

        HeadingProperty = DependencyProperty.Register(nameof(Heading), typeof(double), ownerType, new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, HeadingAttitudeBankPropertyChanged));
        AttitudeProperty = DependencyProperty.Register(nameof(Attitude), typeof(double), ownerType, new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, HeadingAttitudeBankPropertyChanged));
        BankProperty = DependencyProperty.Register(nameof(Bank), typeof(double), ownerType, new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, HeadingAttitudeBankPropertyChanged));
    }

    /// <summary>
    /// Process the LookDirection DependencyProperty that will change the look direction of the camera.
    /// </summary>
    /// <param name="headingChange">rotation speed on side axis in degrees</param>
    /// <param name="attitudeChange">rotation speed on the up/down axis in degrees</param>
    public override void RotateCamera(double headingChange, double attitudeChange)
    {
        if (double.IsNaN(headingChange))
            headingChange = 0;

        if (double.IsNaN(attitudeChange))
            attitudeChange = 0;

        Heading  += headingChange;
        Attitude += attitudeChange;
    }


    internal override string GetInfoImageName()
    {
        return nameof(UpDirection);
    }


    /// <summary>
    /// Returns true if camera properties have valid values.
    /// <para>
    /// Returns false if (checkAllProperties=true and not all properties have an appropriate value) or
    /// (FieldOfView is zero or negative) or (lookDirection is zero length vector)
    /// </para>
    /// </summary>
    /// <param name="checkAllProperties">when set to false only check FieldOfView, Position and LookDirection</param>
    public override bool IsValid(bool checkAllProperties = true)
    {
        var isValid = base.IsValid(checkAllProperties);

        if (isValid && checkAllProperties) // additionally check heading, attitude and bank
        {
            isValid &= !(double.IsNaN(Heading) || double.IsNaN(Attitude) || double.IsNaN(Bank));
        }

        return isValid;
    }

    /// <summary>
    /// Create the camera from a given WPF camera
    /// </summary>
    /// <param name="originalCamera">original camera</param>
    protected override void BaseCreateFrom(Camera originalCamera)
    {
        base.BaseCreateFrom(originalCamera);

        Vector3D lookDirection;
        Vector3D upDirection;
        GetWPFCameraDirections(originalCamera, out lookDirection, out upDirection);

        double heading, attitude, bank;
        Elvozo.Utilities.CameraUtils.CalculateCameraAngles(lookDirection, upDirection, out heading, out attitude, out bank);

        Heading  = heading;
        Attitude = attitude;
        Bank     = bank;
    }

    
    protected override void ForceRefresh()
    {
        _hasChanged = true;
        
        base.ForceRefresh();
    }

    /// <summary>
    /// Updates cameraToUpdate on each rendering pass, when OnCameraChanged is not overwritten and IsEnabled is set to true.
    /// </summary>
    /// <param name="cameraToUpdate">camera to update</param>
    protected override void UpdateCamera(ProjectionCamera? cameraToUpdate)
    {
        if (cameraToUpdate == null || cameraToUpdate.IsFrozen || !IsEnabled)
            return;

        BeginCameraUpdate();

        base.UpdateCamera(cameraToUpdate);

        if (_hasChanged)
        {
            SetCameraLookDirection(cameraToUpdate);
        }
        
        EndCameraUpdate();
    }


    protected virtual void SetCameraLookDirection(ProjectionCamera cameraToUpdate)
    {
        if (cameraToUpdate == null)
            return;

        Utilities.CameraUtils.CalculateCameraDirections(Heading, Attitude, Bank, out var lookDirection, out var upDirection);

        if (cameraToUpdate.LookDirection != lookDirection)
            cameraToUpdate.LookDirection = lookDirection;

        if (cameraToUpdate.UpDirection != upDirection)
            cameraToUpdate.UpDirection = upDirection;


        _hasChanged = false;
    }


    private static void HeadingAttitudeBankPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var camera = (SphericalCamera)d;
        if (!camera._isPreviewCameraChange)
        {
            var isHandled = camera.OnPreviewCameraChanged(e);
            if (isHandled)
            {
                camera._isPreviewCameraChange = true;
                camera.SetValue(e.Property, e.OldValue);
                camera._isPreviewCameraChange = false;
            }
            else
            {
                camera._hasChanged = true;
                camera.TryToUpdate();
            }
        }
    }

    #region NormalizeAngles
    /// <summary>
    /// Normalize angles will convert angles to range [0, 360) (or (-180, 180] if normalizeTo180Degrees is set to true)
    /// </summary>
    /// <param name="normalizeTo180Degrees">when set to true, angles will be in range (-180, 180]</param>
    public void NormalizeAngles(bool normalizeTo180Degrees = false)
    {
        var newHeading = this.GetNormalizedHeading(normalizeTo180Degrees);
        if (Math.Abs(newHeading - Heading) > 0.001)
        {
            Heading = newHeading;
        }

        var newAttitude = this.GetNormalizedAttitude(normalizeTo180Degrees);
        if (Math.Abs(newAttitude - Attitude) > 0.001)
        {
            Attitude = newAttitude;
        }

        var newBank = this.GetNormalizedBank(normalizeTo180Degrees);
        if (Math.Abs(newBank - Bank) > 0.001)
        {
            Bank = newBank;
        }
    }

    public double GetNormalizedHeading(bool normalizeTo180Degrees = false)
    {
        var heading = Heading;

        if (normalizeTo180Degrees)
            return Elvozo.Utilities.CameraUtils.NormalizeAngleTo180(heading);
        else
            return Elvozo.Utilities.CameraUtils.NormalizeAngleTo360(heading);
    }

    public double GetNormalizedAttitude(bool normalizeTo180Degrees = false)
    {
        var attitude = Attitude;

        if (normalizeTo180Degrees)
            return Elvozo.Utilities.CameraUtils.NormalizeAngleTo180(attitude);
        else
            return Elvozo.Utilities.CameraUtils.NormalizeAngleTo360(attitude);
    }

    public double GetNormalizedBank(bool normalizeTo180Degrees = false)
    {
        var bank = Bank;

        if (normalizeTo180Degrees)
            return Elvozo.Utilities.CameraUtils.NormalizeAngleTo180(bank);
        else
            return Elvozo.Utilities.CameraUtils.NormalizeAngleTo360(bank);
    }
    #endregion


    /// <summary>
    /// Animate camera Heading and Attitude to given target values.
    /// </summary>
    /// <param name="targetHeading">target angle in heading axis in degrees</param>
    /// <param name="targetAttitude">target angle in attitude axis in degrees</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds</param>
    /// <param name="easingFunction">optional easing function that will be called with (currentTime / total) and should return new value between 0 and 1</param>
    /// <param name="useShortestPath">when set to true, the path (from current camera angles to final values) will always be set in the shortest path. 
    /// This prevents rotating 10 degrees in the other direction to get on a angle that is 350 degrees further on the circle.
    /// </param>
    public virtual void RotateTo(double targetHeading, double targetAttitude, int animationDurationInMilliseconds = 0, Func<double, double>? easingFunction = null, bool useShortestPath = true)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            Heading  = targetHeading;
            Attitude = targetAttitude;
            return;
        }

        if (AnimationController.IsAnimating)
            AnimationController.StopAnimation();

        if (IsRotating)
            StopRotation();

        var startHeading  = Heading;
        var startAttitude = Attitude;

        if (double.IsNaN(targetHeading))
            targetHeading = startHeading;

        if (double.IsNaN(targetAttitude))
            targetAttitude = startAttitude;


        if (useShortestPath)
        {
            startHeading  = Utilities.CameraUtils.GetClosestPathStartAngle(startHeading, targetHeading);
            startAttitude = Utilities.CameraUtils.GetClosestPathStartAngle(startAttitude, targetAttitude);
        }
     
        var cameraAnimationNode = new Animation.CameraAnimationNode(this);
        
        cameraAnimationNode.RotationTrack.Keys.Add(new Animation.CameraRotationKeyFrame(0, startHeading, startAttitude));
        cameraAnimationNode.RotationTrack.Keys.Add(new Animation.CameraRotationKeyFrame(AnimationController.FramesPerSecond * animationDurationInMilliseconds / 1000.0, targetHeading, targetAttitude));
        cameraAnimationNode.RotationTrack.EasingFunction = easingFunction;
                
        AnimationController.AnimationNodes.Clear();
        AnimationController.AnimationNodes.Add(cameraAnimationNode);
        AnimationController.AutoRepeat      = false;
        AnimationController.AutoReverse     = false;
        AnimationController.AutoStopAnimation = true;

        AnimationController.StartAnimation(subscribeToRenderingEvent: true);
    }

    /// <summary>
    /// Animate camera Heading and Attitude for the specified offsets.
    /// </summary>
    /// <param name="changedHeading">heading change value</param>
    /// <param name="changedAttitude">attitude change value</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds</param>
    /// <param name="easingFunction">optional easing function that will be called with (currentTime / total) and should return new value between 0 and 1</param>
    public void RotateFor(double changedHeading, double changedAttitude, int animationDurationInMilliseconds = 0, Func<double, double>? easingFunction = null)
    {
        RotateTo(Heading + changedHeading, Attitude + changedAttitude, animationDurationInMilliseconds, easingFunction, false);
    }


    /// <summary>
    /// Heading Dependency Property
    /// </summary>
    public static readonly DependencyProperty HeadingProperty;

    /// <summary>
    /// Gets or sets the Heading
    /// </summary>
    [Category("Camera.View")] 
    public double Heading
    {
        get { return (double)GetValue(HeadingProperty); }
        set { SetValue(HeadingProperty, value); }
    }

    /// <summary>
    /// Attitude Dependency Property
    /// </summary>
    public static readonly DependencyProperty AttitudeProperty;

    /// <summary>
    /// Gets or sets the Attitude
    /// </summary>
    [Category("Camera.View")] 
    public double Attitude
    {
        get { return (double)GetValue(AttitudeProperty); }
        set { SetValue(AttitudeProperty, value); }
    }

    /// <summary>
    /// Bank Dependency Property
    /// </summary>
    public static readonly DependencyProperty BankProperty;

    /// <summary>
    /// Gets or sets the Bank
    /// </summary>
    [Category("Camera.View")] 
    public double Bank
    {
        get { return (double)GetValue(BankProperty); }
        set { SetValue(BankProperty, value); }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly Point3D ZeroPosition = new Point3D(0.0, 0.0, 0.0);

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isPreviewCameraChange = false;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _hasChanged = true;
}
