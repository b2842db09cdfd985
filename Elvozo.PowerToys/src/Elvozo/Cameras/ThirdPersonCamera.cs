using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Cameras;

/// <summary>
/// ThirdPersonCamera (based on <see cref="Elvozo.Cameras.BaseTargetRect3DCamera"/>) ensures that the CenterObject is always rotating around its center.
/// </summary>
public class ThirdPersonCamera : BaseTargetRect3DCamera
{
    /// <summary>
    /// Constructor
    /// </summary>
    public ThirdPersonCamera()
    {
        _objectCenterPositionHasChanged = true;
    }



    #region CenterObject property

    /// <summary>
    /// CenterObject Dependency Property
    /// </summary>
    public static readonly DependencyProperty CenterObjectProperty;

    /// <summary>
    /// Object used to search for its bounds. You can set either a Model3D or a Visual3D.
    /// </summary>
    public object CenterObject
    {
        get { return GetValue(CenterObjectProperty); }
        set { SetValue(CenterObjectProperty, value); }
    }


    static ThirdPersonCamera()
    {
        var ownerType = typeof(ThirdPersonCamera);

        CenterObjectProperty = DependencyProperty.Register(nameof(CenterObject), typeof(object), ownerType, new FrameworkPropertyMetadata(null, CenterObjectPropertyChanged));
    }
    #endregion


    public override bool IsValid(bool checkAllProperties = true)
    {
        var isValid = base.IsValid(checkAllProperties);

        if (isValid && checkAllProperties)
        {
            isValid &= (CenterObject != null);
        }

        return isValid;
    }

    /// <summary>
    /// Process the CenterObject DependencyProperty that defines the centered 3D object of the camera.
    /// </summary>
    /// <param name="d">DependencyObject that has CenterObject property changed</param>
    /// <param name="e">DependencyPropertyChangedEventArgs</param>
    protected static void CenterObjectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thirdPersonCamera = (ThirdPersonCamera)d;

        thirdPersonCamera._objectCenterPositionHasChanged = true;

        thirdPersonCamera.TryToUpdate();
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

        if (_objectCenterPositionHasChanged)
            UpdateTargetRect3DWithCenterObjectBounds();

        base.UpdateCamera(cameraToUpdate);

        EndCameraUpdate();
    }

    protected override void ForceRefresh()
    {
        _objectCenterPositionHasChanged = true;
        
        base.ForceRefresh();
    }

    /// <summary>
    /// Method that is called before camera and transformation related I3DRealTimeRenderer cached values are updated.
    /// In this method adjust the Position and Look direction based on the TargetRect3D.
    /// </summary>
    protected override void CheckTargetRect3D()
    {
        UpdateTargetRect3DWithCenterObjectBounds();

        base.CheckTargetRect3D();
    }

    internal override string GetInfoImageName()
    {
        return nameof(UpDirection);
    }

    /// <summary>
    /// Updates the TargetRect3D with the bounds of the CenterObject.
    /// </summary>
    private void UpdateTargetRect3DWithCenterObjectBounds()
    {
        if (TargetViewport3D == null || CenterObject == null)
        {
            _objectCenterPositionHasChanged = false;
            return;
        }

        var newTargetRect3D = GetVisual3DBounds();

        if (GetTargetRect3D() != newTargetRect3D)
        {
            SetTargetRect3D(newTargetRect3D);
            isTargetRectDirty = true;
        }

        _objectCenterPositionHasChanged = false;
    }


    private Rect3D GetVisual3DBounds()
    {
        Rect3D resultBounds;
        
        if (CenterObject is Model3D centerModel3D)                
        {
            resultBounds = centerModel3D.Bounds;
        }
        else if (CenterObject is Visual3D centerVisual3D)
        {
            resultBounds = VisualTreeHelper.GetContentBounds(centerVisual3D);

            if (!centerVisual3D.Transform.Value.IsIdentity)
                resultBounds = centerVisual3D.Transform.TransformBounds(resultBounds);
        }
        else
        {
            resultBounds = Rect3D.Empty;
        }

        return resultBounds;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _objectCenterPositionHasChanged;
}
