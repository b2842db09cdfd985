using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Elvozo.Common;

namespace Elvozo.Cameras;

/// <summary>
/// Defines methods that are implemented by Elvozo.PowerToys cameras
/// </summary>
public interface IFitIntoViewCamera
{
    /// <summary>
    /// This method calculates the target position and distance (or width) for the camera so that all objects in the 3D scene will be fitted into camera's view.
    /// The updated target position and distance are also used for camera animation.
    /// </summary>
    /// <param name="fitIntoViewType">Defines whether to check the bounds of the visuals or all positions in  mesh geometry.</param>
    /// <param name="adjustTargetPosition">true to also modify the camera's TargetPosition property; false to only calculate and modify the Distance property.</param>
    /// <param name="adjustmentFactor">Optional adjustment factor that can be used to get closer view (value that is less than 1.0) or to get farther view (values greater than 1.0)</param>
    /// <param name="waitUntilCameraIsValid">If camera is animated any may not (yet) be valid, then FitIntoView will not change it immediately. If this parameter, then it will wait until the zoom-to-extent animation is completed. To set up this animation provide value to ZoomToExtentDuration property.</param>
    /// <returns>true if calculation was successful or false if cameras Distance was 0 and to start FitIntoView method is was increased so that FitIntoView can work.</returns>
    bool FitIntoView(FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, double adjustmentFactor = 1.0, bool waitUntilCameraIsValid = true);

    /// <summary>
    /// This method calculates the target position and distance (or width) for the camera so that all objects in the 3D scene will be fitted into camera's view.
    /// The updated target position and distance are also used for camera animation.
    /// </summary>
    /// <param name="visuals">List of visuals that will be inspected when calculating the FitIntoView.</param>
    /// <param name="fitIntoViewType">Defines whether to check the bounds of the visuals or all positions in  mesh geometry.</param>
    /// <param name="adjustTargetPosition">true to also modify the camera's TargetPosition property; false to only calculate and modify the Distance property.</param>
    /// <param name="adjustmentFactor">Optional adjustment factor that can be used to get closer view (value that is less than 1.0) or to get farther view (values greater than 1.0)</param>
    /// <param name="waitUntilCameraIsValid">If camera is animated any may not (yet) be valid, then FitIntoView will not change it immediately. If this parameter, then it will wait until the zoom-to-extent animation is completed. To set up this animation provide value to ZoomToExtentDuration property.</param>
    /// <returns>true if calculation was successful or false if cameras Distance was 0 and to start FitIntoView method is was increased so that FitIntoView can work.</returns>
    bool FitIntoView(IList<Visual3D> visuals, FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, double adjustmentFactor = 1.0, bool waitUntilCameraIsValid = true);

    /// <summary>
    /// This method calculates the target position and distance (or width) for the camera so that the specified bounds will be fitted into camera's view.
    /// The updated target position and distance are also used for camera animation.
    ///
    /// This version of the method also set the animation properties of TargetPositionAnimation and DistanceAnimation to provide camera animation.
    /// </summary>
    /// <param name="bounds">bounds that will be fitted into view</param>
    /// <param name="adjustTargetPosition">true to also modify the camera's TargetPosition property; false to only calculate and modify the Distance property.</param>
    /// <param name="adjustmentFactor">Optional adjustment factor that can be used to get closer view (value that is less than 1.0) or to get farther view (values greater than 1.0)</param>
    /// <param name="waitUntilCameraIsValid">If camera is animated any may not (yet) be valid, then FitIntoView will not change it immediately. If this parameter, then it will wait until the zoom-to-extent animation is completed. To set up this animation provide value to ZoomToExtentDuration property.</param>
    /// <returns>true if calculation was successful or false if cameras Distance was 0 and to start FitIntoView method is was increased so that FitIntoView can work.</returns>
    bool FitIntoView(Rect3D bounds, bool adjustTargetPosition = true, double adjustmentFactor = 1.0, bool waitUntilCameraIsValid = true);

    /// <summary>
    /// This method calculates the target position and distance (or width) for the camera so that the specified list of points will be fitted into camera's view.
    /// The updated target position and distance are also used for camera animation.
    ///
    /// This version of the method also set the animation properties of TargetPositionAnimation and DistanceAnimation to provide camera animation.
    /// </summary>
    /// <param name="positions">List of points that will be fitted into camera's view</param>
    /// <param name="adjustTargetPosition">true to also modify the camera's TargetPosition property; false to only calculate and modify the Distance property.</param>
    /// <param name="adjustmentFactor">Optional adjustment factor that can be used to get closer view (value that is less than 1.0) or to get farther view (values greater than 1.0)</param>
    /// <param name="waitUntilCameraIsValid">If camera is animated any may not (yet) be valid, then FitIntoView will not change it immediately. If this parameter, then it will wait until the zoom-to-extent animation is completed. To set up this animation provide value to ZoomToExtentDuration property.</param>
    /// <returns>true if calculation was successful or false if cameras Distance was 0 and to start FitIntoView method is was increased so that FitIntoView can work.</returns>
    bool FitIntoView(IList<Point3D> positions, bool adjustTargetPosition = true, double adjustmentFactor = 1.0, bool waitUntilCameraIsValid = true);

    /// <summary>
    /// This method calculates the distance or cameraWidth for the camera so that all objects in the 3D scene will be fitted into camera's view.
    /// The method also returns the new TargetPosition so that all objects will be in the center of the camera's view.
    ///
    /// This version of the method does not set the target position and all animations that are set to the camera.
    /// </summary>
    /// <param name="visuals">List of visuals that will be inspected when calculating the FitIntoView.</param>
    /// <param name="fitIntoViewType">Defines whether to check the bounds of the visuals or all positions in  mesh geometry.</param>
    /// <param name="adjustTargetPosition">true to calculate the newTargetPosition so that all objects will be in the center of the camera's view; false will calculate newTargetPosition with same value as camera's TargetPosition.</param>
    /// <param name="newTargetPosition">returns the new TargetPosition so that all objects inside the visuals will be in the center of the camera's view</param>
    /// <returns>distance or cameraWidth that can be directly set to Distance or Width property to show all visuals in camera's view</returns>
    double GetFitIntoViewDistanceOrCameraWidth(IList<Visual3D> visuals, FitIntoViewType fitIntoViewType, bool adjustTargetPosition, out Point3D newTargetPosition);
}
