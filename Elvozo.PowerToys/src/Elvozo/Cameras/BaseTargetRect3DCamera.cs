using System.Diagnostics;

namespace Elvozo.Cameras;

/// <summary>
/// <b>BaseTargetRect3DCamera</b> is base class for cameras that will be looking at a defined Rect3D target rectangle and will position the camera at defined Distance from the center of the rectangle.
/// </summary>
/// <remarks>
/// <para>
/// This class provides TargetRect3D property and automatically sets it to the default value.
/// </para>
/// <para>
/// If IsDistancePercent is false (default) then Distance behaves the same as on TargetPositionCamera (in TargetPositionCamera distance is from position at TargetPosition).
/// If IsDistancePercent is true then Distance defines the camera distance relative to the TargetRect3D size.
/// A value of 1 corresponds to a camera distance from the target that is equal to the length of the diagonal of the TargetRect3D. For a value of 0.5,
/// the distance from camera to target rectangle center is half as long.
/// </para>
/// </remarks>
public class BaseTargetRect3DCamera : BaseTargetPositionCamera
{
    /// <summary>
    /// IsDynamicTargetProperty is dependency property for <see cref="IsDynamicTarget"/> property.
    /// </summary>
    public static readonly DependencyProperty IsDynamicTargetProperty = DependencyProperty.Register("IsDynamicTarget",
        typeof(bool),
        typeof(TargetRect3DCamera),
        new FrameworkPropertyMetadata(false, IsDynamicTargetPropertyChanged));

    /// <summary>
    /// IsDistancePercentProperty is dependency property for <see cref="IsDistancePercent" /> property.
    /// </summary>
    public static readonly DependencyProperty IsDistancePercentProperty =
        DependencyProperty.Register("IsDistancePercent",
        typeof(bool),
        typeof(TargetRect3DCamera),
        new FrameworkPropertyMetadata(false, BaseCamera.CameraPropertyChanged));


    /// <summary>
    /// Gets or sets the target rectangle.
    /// </summary>
    public static readonly DependencyProperty TargetRect3DProperty = DependencyProperty.Register("TargetRect3D",
        typeof(Rect3D),
        typeof(TargetRect3DCamera),
        new FrameworkPropertyMetadata(new Rect3D(), TargetRect3DPropertyChanged));

    // When true, the target position needs to be recalculated from the target rectangle
    protected bool isTargetRectDirty;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Camera? CurrentOriginalCamera;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool m_isDynamicTargetSubscribed;

    internal BaseTargetRect3DCamera()
    {
        isTargetRectDirty = true;
    }

    #region IsDynamicTargetPropertyChanged
    /// <summary>
    /// IsDynamicTargetPropertyChanged is called if the value of IsDynamicTarget has changed
    /// </summary>
    /// <param name="d">object whose IsDynamicTarget property has changed value</param>
    /// <param name="e">DependencyPropertyChangedEventArgs</param>
    protected static void IsDynamicTargetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // When value becomes true then we subscribe to CompositionTarget's Rendering event
        var targetRect3DCamera = (BaseTargetRect3DCamera)d;
        targetRect3DCamera.SetupRenderingEventSubscription();
    }
    #endregion

    #region TargetRect3DPropertyChanged
    /// <summary>
    /// TargetRect3DPropertyChanged is called if the value of TargetRect3D has changed
    /// </summary>
    /// <param name="d">object whose TargetRect3D property has changed value</param>
    /// <param name="e">DependencyPropertyChangedEventArgs</param>
    protected static void TargetRect3DPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var targetRect3DCamera = (BaseTargetRect3DCamera)d;
        targetRect3DCamera.isTargetRectDirty = true;
		targetRect3DCamera.Refresh();
    }
    #endregion


    #region BaseCreateFrom
    /// <summary>
    /// BaseCreateFrom sets CurrentOriginalCamera to originalCamera so that TargetRect3D will be calculated properly when initializing a new camera.
    /// </summary>
    /// <param name="originalCamera">original camera that will be used to created new camera</param>
    protected override void BaseCreateFrom(Camera originalCamera)
    {
        base.BaseCreateFrom(originalCamera);

        Rect3D targetRect3D = GetTargetRect3D();

        if (targetRect3D.IsEmpty || targetRect3D.SizeX == 0 || targetRect3D.SizeY == 0 || targetRect3D.SizeZ == 0)
        {
            CurrentOriginalCamera = originalCamera;
            return;
        }

        Point3D originalCameraPosition = GetWPFCameraPosition(originalCamera);

        CalculateDistanceFromCameraPosition(targetRect3D, originalCameraPosition);
    }

	private void CalculateDistanceFromCameraPosition(Rect3D targetRect, Point3D originalCameraPosition)
    { 
	    // From the original camera position and target rect calculates the distance from position to target rectangle center and sets the distance
		double distance = (new Point3D(targetRect.X + targetRect.SizeX / 2, targetRect.Y + targetRect.SizeY / 2, targetRect.Z + targetRect.SizeZ / 2) - originalCameraPosition).Length;

        // Set AbsoluteDistance based on Distance
        AbsoluteDistance = Distance;

        if (IsDistancePercent)
        {
            var targetSize = CalculateTargetDistancePercentResizeFactor(targetRect);
            distance = distance / targetSize;
        }
        
        if (Distance != distance)
            Distance = distance;
    }

    private void SetupRenderingEventSubscription()
    {
        // When IsDynamicTarget == true then changes of the target rectangle are checked on each Rendering event
        if (IsDynamicTarget)
        {
            m_isDynamicTargetSubscribed = true;
            SubscribeRenderingEvent();
        }
        else
        {
            m_isDynamicTargetSubscribed = false;
            UnsubscribeRenderingEvent();
        }
    }
    #endregion

    #region UnsubscribeRenderingEvent
    /// <summary>
    /// UnsubscribeRenderingEvent removes the subscription to Rendering event.
    /// The subscription is preserved while IsDynamicTarget is true.
    /// </summary>
    protected override void UnsubscribeRenderingEvent()
    {
        if (!m_isDynamicTargetSubscribed)
            base.UnsubscribeRenderingEvent();
    }
    #endregion

    #region CheckTargetRect3D
    /// <summary>
    /// Handles the CompositionTarget's Rendering event by calling CheckTargetRect3D.
    /// </summary>
    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        CheckTargetRect3D();
    }

    /// <summary>
    /// CheckTargetRect3D updates the target position and camera position when the target rectangle has changed (when isTargetRectDirty is true).
    /// </summary>
    protected virtual void CheckTargetRect3D()
    {
        if (isTargetRectDirty)
        {
            if (CurrentCamera is not null)
            {
                Rect3D targetRect3D = GetTargetRect3D();
                SetCameraForTargetRect(targetRect3D);
                SetCameraPosition(CurrentCamera, targetRect3D);
            }
        }
    }
    #endregion

    #region UpdateCamera
    /// <summary>
    /// UpdateCamera sets TargetPosition and <see cref="BaseTargetPositionCamera.Distance"/> of the camera.
    /// </summary>
    /// <param name="cameraToUpdate">camera to update</param>
    protected override void UpdateCamera(ProjectionCamera cameraToUpdate)
    {
        if (cameraToUpdate is null || cameraToUpdate.IsFrozen || !IsEnabled)
            return;

        BeginCameraUpdate();

        if (isTargetRectDirty)
        {
            SetCameraForTargetRect(GetTargetRect3D());
        }

        base.UpdateCamera(cameraToUpdate);

        EndCameraUpdate();
    }

    /// <summary>
    /// ForceRefresh forces refresh.
    /// </summary>
    protected override void ForceRefresh()
    {
        // Force refresh
        isTargetRectDirty = true;
        base.ForceRefresh();
    }

    #endregion

    #region SetCameraForTargetRect
    /// <summary>
    /// Sets the target position from the target rectangle.
    /// </summary>
    /// <param name="targetRect">target rectangle</param>
    protected virtual void SetCameraForTargetRect(Rect3D targetRect)
    {
        if (targetRect.IsEmpty)
            return;

        var cameraTargetPosition = new Point3D(targetRect.X + targetRect.SizeX / 2,
                                               targetRect.Y + targetRect.SizeY / 2,
                                               targetRect.Z + targetRect.SizeZ / 2);
        if (GetTargetPosition() != cameraTargetPosition)
            SetTargetPosition(cameraTargetPosition);

        isTargetRectDirty = false;
    }
    #endregion

    #region SetCameraPosition
    /// <summary>
    /// SetCameraPosition set position of the Camera.
    /// </summary>
    /// <param name="cameraToUpdate">camera whose position to update</param>
    protected override void SetCameraPosition(ProjectionCamera cameraToUpdate)
    {
        var targetRect = GetTargetRect3D();
        SetCameraPosition(cameraToUpdate, targetRect);
    }

    /// <summary>
    /// SetCameraPosition set position of the Camera.
    /// </summary>
    /// <param name="cameraToUpdate">camera whose position to update</param>
    /// <param name="targetRect">ref Rect3D that will be used to position the camera</param>
    protected virtual void SetCameraPosition(ProjectionCamera cameraToUpdate, Rect3D targetRect)
    {
        if (CurrentOriginalCamera is not null && !targetRect.IsEmpty)
        {
            Point3D originalCameraPosition = GetWPFCameraPosition(CurrentOriginalCamera);
            CalculateDistanceFromCameraPosition(targetRect, originalCameraPosition);
            CurrentOriginalCamera = null;
        }

        double distance;
        if (IsDistancePercent)
        {
            if (targetRect.IsEmpty)
            {
                // Empty target rect - use the default distance
                distance = BaseTargetPositionCamera.DefaultDistance;
            }
            else
            {
                var targetSize = CalculateTargetDistancePercentResizeFactor(targetRect);               
                distance = targetSize * Distance;
            }   
        }
        else
        {
            distance = Distance;
        }

        AbsoluteDistance = distance;

        Vector3D newCameraVelocity = cameraToUpdate.LookDirection; // set the camera direction to camera velocity
        newCameraVelocity.Negate();

        // adjust the length to match the distance between the camera and the scene
        newCameraVelocity *= distance;

        Point3D cameraPosition = GetTargetPosition();

        // Move the camera further away from the scene
        cameraPosition += newCameraVelocity;

        // Add Offset to position
        cameraPosition += Offset;

        if (cameraToUpdate.Position != cameraPosition)
            cameraToUpdate.Position = cameraPosition;
    }

    /// <summary>
    /// Calculates the target distance percent resize factor.
    /// </summary>
    private double CalculateTargetDistancePercentResizeFactor(Rect3D targetRect)
    {
        // A value of 1 corresponds to a camera distance from the target that is equal to the length of the diagonal of the TargetRect3D. For a value of 0.5,
        // the distance from camera to target rectangle center is half as long.
        
        // Calculate a diagonal distance.
        var targetSize = Math.Sqrt(targetRect.SizeX * targetRect.SizeX + targetRect.SizeY * targetRect.SizeY + targetRect.SizeZ * targetRect.SizeZ);

        return targetSize;
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets/sets a value that specifies if the assigned object 3D will also move the target.
    /// When IsDynamicTarget is true, the Camera is subscribed to the Rendering event
    /// and will update the TargetPosition when the target Rect3D is changed.
    /// </summary>
    public bool IsDynamicTarget
    {
        get { return (bool)GetValue(IsDynamicTargetProperty); }
        set { SetValue(IsDynamicTargetProperty, value); }
    }
    
    /// <summary>
    /// Gets or sets the IsDistancePercent.
    /// </summary>
    public bool IsDistancePercent
    {
        get { return (bool)GetValue(IsDistancePercentProperty); }
        set { SetValue(IsDistancePercentProperty, value); }
    }

    /// <summary>
    /// Gets the distance from the camera to the target position that was used to position the camera.
    /// When IsDistancePercent is true, this is Distance multiplied by the length of the Rect3D's diagonal.
    /// </summary>
    public double AbsoluteDistance { get; protected set; }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Gets the target Rect3D.
    /// </summary>
    /// <returns>Rect3D representing target rectangle</returns>
    protected Rect3D GetTargetRect3D()
    {
        return (Rect3D)GetValue(TargetRect3DProperty);
    }

    /// <summary>
    /// Sets the target Rect3D.
    /// </summary>
    /// <param name="targetRect">target rectangle</param>
    protected void SetTargetRect3D(Rect3D targetRect)
    {
        SetValue(TargetRect3DProperty, targetRect);
    }
    #endregion
}
