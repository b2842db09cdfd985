using System.Diagnostics;

namespace Elvozo.Cameras;

/// <summary>
/// <b>BaseTargetPositionCamera</b> is base class for cameras that will be looking at a defined target position and will position the camera at defined Distance.
/// </summary>
public class BaseTargetPositionCamera : SphericalCamera, IFitIntoViewCamera
{
    internal static Point3D DefaultTargetPosition = new Point3D(0, 0, 0); // Default TargetPosition value
    internal static double DefaultDistance = 100; // Default Distance value

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static bool m_isFirstUpdateChecked;

    /// <summary>
    /// DistanceProperty is dependency property for <see cref="Distance"/> property.
    /// </summary>
    public static readonly DependencyProperty DistanceProperty = DependencyProperty.Register("Distance",
        typeof(double),
        typeof(BaseTargetPositionCamera),
        new FrameworkPropertyMetadata(DefaultDistance, FrameworkPropertyMetadataOptions.AffectsRender, BaseCamera.CameraPropertyChanged));

    /// <summary>
    /// TargetPositionProperty is dependency property for TargetPosition property.
    /// </summary>
    public static readonly DependencyProperty TargetPositionProperty = DependencyProperty.Register("TargetPosition",
        typeof(Point3D),
        typeof(BaseTargetPositionCamera),
        new FrameworkPropertyMetadata(DefaultTargetPosition, FrameworkPropertyMetadataOptions.AffectsRender, BaseCamera.CameraPropertyChanged));

    #region Constructors

    /// <summary>
    /// Basic constructor.
    /// </summary>
    public BaseTargetPositionCamera()
    {
    }

    #endregion

    #region UpdateCamera
    /// <summary>
    /// UpdateCamera sets LookDirection of the camera by calling SetCameraPosition method.
    /// </summary>
    /// <param name="cameraToUpdate">camera whose settings will be updated</param>
    protected override void UpdateCamera(ProjectionCamera cameraToUpdate)
    {
        if (cameraToUpdate is null || cameraToUpdate.IsFrozen || !IsEnabled)
            return;

        BeginCameraUpdate();

        base.UpdateCamera(cameraToUpdate);

        SetCameraPosition(cameraToUpdate);

        EndCameraUpdate();
    }
    #endregion

    #region IsValid
    /// <summary>
    /// Returns true if all the properties on the camera object are valid; otherwise, false.
    /// </summary>
    /// <param name="checkAllProperties">
    /// True if you want to check that all parameters are valid or
    /// false to check only the minimum number of parameters that are required to have a valid camera.
    /// </param>
    /// <returns>true if all the properties on the camera object are valid</returns>
    public override bool IsValid(bool checkAllProperties = true)
    {
        var isValid = base.IsValid(checkAllProperties);

        if (isValid && checkAllProperties)
        {
            var cameraDistance = (double)GetValue(DistanceProperty);
            var cameraTargetPosition = (Point3D)GetValue(TargetPositionProperty);

            isValid &= !double.IsNaN(cameraDistance)
                       && !double.IsNaN(cameraTargetPosition.X)
                       && !double.IsNaN(cameraTargetPosition.Y)
                       && !double.IsNaN(cameraTargetPosition.Z);
        }

        return isValid;
    }
    #endregion

    /// <summary>
    /// SetCameraPosition set position of the Camera.
    /// </summary>
    /// <param name="cameraToUpdate">camera whose position to update</param>
    protected virtual void SetCameraPosition(ProjectionCamera cameraToUpdate)
    {
        var newCameraVelocity = cameraToUpdate.LookDirection; // set the camera direction to camera velocity

        // Flip the direction so that the camera will be set to the other side
        newCameraVelocity.Negate();
        newCameraVelocity.Normalize();

        // adjust the length to match the distance between the camera and the scene
        newCameraVelocity *= Distance;

        Point3D cameraPosition = GetTargetPosition();

        // Move the camera further away from the scene
        cameraPosition += newCameraVelocity;

        // Add Offset to position
        cameraPosition += Offset;

        if (cameraToUpdate.Position != cameraPosition)
            cameraToUpdate.Position = cameraPosition;

        if (!m_isFirstUpdateChecked)
        {
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                LicenseChecker.Instance.CheckLicense();

            m_isFirstUpdateChecked = true;
        }
    }


    #region FitIntoView methods

    /// <summary>
    /// FitIntoView calculates Distance and TargetPosition so that the scene will fit into view.
    /// </summary>
    /// <param name="fitIntoViewType">FitIntoViewChecks value that defines which objects to check</param>
    /// <param name="adjustTargetPosition">
    /// true if you want that this method also changes the TargetPosition,
    /// or false if you want the method to calculate only the Distance.
    /// </param>
    /// <param name="adjustmentFactor">Specifies the additional zoom out factor. Value should be larger then 0.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If true then the FitIntoView will be processed as soon as Camera will be valid. The method will return false if camera is not valid yet.
    /// If false then the fit is calculated immediately.
    /// </param>
    /// <returns>true if fit was successful or false when camera is not yet valid or when FitIntoView cannot be called on the current ProjectionCameraType</returns>
    public bool FitIntoView(Elvozo.Common.FitIntoViewType fitIntoViewType = Elvozo.Common.FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, double adjustmentFactor = 1, bool waitUntilCameraIsValid = true)
    {
        if (TargetViewport3D is null)
        {
            Refresh();
            if (TargetViewport3D is null)
                return false;
        }

        return FitIntoView(TargetViewport3D.Children, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }

    /// <summary>
    /// FitIntoView calculated Distance and TargetPosition so that the scene will fit into view.
    /// </summary>
    /// <param name="visuals">Visuals that will be checked if they fit into view</param>
    /// <param name="fitIntoViewType">FitIntoViewChecks value that defines which objects to check</param>
    /// <param name="adjustTargetPosition">
    /// true if you want that this method also chages the TargetPosition,
    /// or false if you want the method to calculate only the Distance.
    /// </param>
    /// <param name="adjustmentFactor">Specifies the additional zoom out factor. Value should be larger then 0.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If true then the FitIntoView will be processed as soon as Camera will be valid. The method will return false if camera is not valid yet.
    /// If false then the fit is calculated immediately.
    /// </param>
    /// <returns>true if fit was successful or false when camera is not yet valid or when FitIntoView cannot be called on the current ProjectionCameraType</returns>
    public bool FitIntoView(IList<Visual3D> visuals, Elvozo.Common.FitIntoViewType fitIntoViewType = Elvozo.Common.FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, double adjustmentFactor = 1, bool waitUntilCameraIsValid = true)
    {
        Refresh(); // make sure that the TargetViewport3D is set
        Elvozo.Utilities.LinesUpdater.Instance.Refresh(true);

        if (!IsValid() && waitUntilCameraIsValid)
        {
            // Wait until camera is valid
            m_actionWhenIsValidChanged = delegate { FitIntoView(visuals, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false); };
            SubscribeToIsValidChanged();
            return false;
        }

        Point3D newTargetPosition;
        var distanceOrWidth = GetFitIntoViewDistanceOrCameraWidth(visuals, fitIntoViewType, adjustTargetPosition, out newTargetPosition);
        distanceOrWidth *= adjustmentFactor;

        if (Elvozo.Utilities.MathUtils.IsZero(distanceOrWidth)) // no object could be processed
            return false;

        if (CameraType == BaseCamera.CameraTypes.OrthographicCamera)
        {
            CameraWidth = distanceOrWidth;

            // When adjustTargetPosition then change the Distance same as when we would be calculating perspective camera
            Distance = CalculateDistanceToFitBounds(null, visuals, Elvozo.Common.FitIntoViewType.CheckBounds, BaseCamera.CameraTypes.PerspectiveCamera, adjustTargetPosition,
                                                    GetTargetPosition(), Distance, out _);
        }
        else // perspective camera
        {
            Distance = distanceOrWidth;
            CameraWidth = distanceOrWidth;
        }

        if (adjustTargetPosition)
        {
            Offset = new Vector3D(); // reset offset

            SetTargetPosition(newTargetPosition);

            var targetPostionCamera = this as TargetPositionCamera;
            if (targetPostionCamera != null) // if this is TargetPositionCamera then clear the RotationCenterPosition
                targetPostionCamera.RotationCenterPosition = null;
        }

        Refresh();
        return true;
    }

    /// <summary>
    /// FitIntoView calculates Distance and TargetPosition so that the specified bounds will fit into view.
    /// </summary>
    /// <param name="bounds">Rect3D that will be checked if it fits into view</param>
    /// <param name="adjustTargetPosition">
    /// true if you want that this method also changes the TargetPosition,
    /// or false if you want the method to calculate only the Distance.
    /// </param>
    /// <param name="adjustmentFactor">Specifies the additional zoom out factor. Value should be larger then 0.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If true then the FitIntoView will be processed as soon as Camera will be valid. The method will return false if camera is not valid yet.
    /// If false then the fit is calculated immediately.
    /// </param>
    /// <returns>true if fit was successful or false when camera is not yet valid</returns>
    public bool FitIntoView(Rect3D bounds, bool adjustTargetPosition = true, double adjustmentFactor = 1, bool waitUntilCameraIsValid = true)
    {
        var corners = new Point3DCollection(bounds.GetCorners());
        return FitIntoView(corners, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }

    /// <summary>
    /// FitIntoView calculates Distance and TargetPosition so that the specified positions will fit into view.
    /// </summary>
    /// <param name="positions">positions that will be checked if they fit into view</param>
    /// <param name="adjustTargetPosition">
    /// true if you want that this method also changes the TargetPosition,
    /// or false if you want the method to calculate only the Distance.
    /// </param>
    /// <param name="adjustmentFactor">Specifies the additional zoom out factor. Value should be larger then 0.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If true then the FitIntoView will be processed as soon as Camera will be valid. The method will return false if camera is not valid yet.
    /// If false then the fit is calculated immediately.
    /// </param>
    /// <returns>true if fit was successful or false when camera is not yet valid</returns>
    public bool FitIntoView(IList<Point3D> positions, bool adjustTargetPosition = true, double adjustmentFactor = 1, bool waitUntilCameraIsValid = true)
    {
        Refresh(); // make sure that the TargetViewport3D is set
        Elvozo.Utilities.LinesUpdater.Instance.Refresh(true);

        if (!IsValid() && waitUntilCameraIsValid)
        {
            // Wait until camera is valid
            m_actionWhenIsValidChanged = delegate { FitIntoView(positions, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false); };
            SubscribeToIsValidChanged();
            return false;
        }

        Point3D newTargetPosition;
        var currentTargetPosition = GetTargetPosition();
        var currentDistance = Distance;

        var distanceOrWidth = CalculateDistanceToFitBounds(positions, null, Elvozo.Common.FitIntoViewType.CheckAllPositions, CameraType, adjustTargetPosition,
                                                           currentTargetPosition, currentDistance, out newTargetPosition);
        distanceOrWidth *= adjustmentFactor;

        if (Elvozo.Utilities.MathUtils.IsZero(distanceOrWidth)) // no position could be processed
            return false;

        if (CameraType == BaseCamera.CameraTypes.OrthographicCamera)
        {
            CameraWidth = distanceOrWidth;

            Distance = CalculateDistanceToFitBounds(positions, null, Elvozo.Common.FitIntoViewType.CheckAllPositions, BaseCamera.CameraTypes.PerspectiveCamera, adjustTargetPosition,
                                                    currentTargetPosition, currentDistance, out _);
        }
        else // perspective camera
        {
            Distance = distanceOrWidth;
            CameraWidth = distanceOrWidth;
        }

        if (adjustTargetPosition)
        {
            Offset = new Vector3D(); // reset offset

            SetTargetPosition(newTargetPosition);

            var targetPostionCamera = this as TargetPositionCamera;
            if (targetPostionCamera != null) // if this is TargetPositionCamera then clear the RotationCenterPosition
                targetPostionCamera.RotationCenterPosition = null;
        }

        Refresh();
        return true;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Action? m_actionWhenIsValidChanged;

    /// <summary>
    /// GetFitIntoViewDistanceOrCameraWidth method gets the camera distance (for PerspectiveCamera) or width (for OrthographicCamera) and sets the new target position if the fitIntoViewType is FitIntoViewType.CheckAllPositions.
    /// </summary>
    /// <param name="visuals">Visuals that will be checked if they fit into view</param>
    /// <param name="fitIntoViewType">FitIntoViewChecks value that defines which objects to check</param>
    /// <param name="adjustTargetPosition">
    /// true if you want that this method also changes the TargetPosition,
    /// or false if you want the method to calculate only the Distance.
    /// </param>
    /// <param name="newTargetPosition">new position</param>
    /// <returns>Distance (for PerspectiveCamera) or Width (OrthographicCamera)</returns>
    public double GetFitIntoViewDistanceOrCameraWidth(IList<Visual3D> visuals, Elvozo.Common.FitIntoViewType fitIntoViewType, bool adjustTargetPosition, out Point3D newTargetPosition)
    {
        return CalculateDistanceToFitBounds(null, visuals, fitIntoViewType, CameraType, adjustTargetPosition,
            GetTargetPosition(), Distance, out newTargetPosition);
    }

    /// <summary>
    /// Called when IsValid property is changed.
    /// </summary>
    /// <param name="sender">event sender</param>
    /// <param name="e">event args</param>
    protected override void OnIsValidChanged(object? sender, EventArgs e)
    {
        if (m_actionWhenIsValidChanged is null)
            return;

        if (IsValid())
        {
            m_actionWhenIsValidChanged(); // Call delegate method that is defined in frst part of the FitIntoView method

            // Clean temporary values
            m_actionWhenIsValidChanged = null;
            UnsubscribeFromIsValidChanged();
        }
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets/sets the Distance between the scene and the camera.
    /// </summary>
    public double Distance
    {
        get { return (double)GetValue(DistanceProperty); }
        set { SetValue(DistanceProperty, value); }
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Gets the position where camera will look at.
    /// </summary>
    /// <returns>Point3D representing target position</returns>
    protected Point3D GetTargetPosition()
    {
        return (Point3D)GetValue(TargetPositionProperty);
    }

    /// <summary>
    /// Sets the position where camera will look at.
    /// </summary>
    /// <param name="targetPosition">target position</param>
    protected void SetTargetPosition(Point3D targetPosition)
    {
        SetValue(TargetPositionProperty, targetPosition);
    }
    #endregion
}
