using System.Windows;
using System.Windows.Controls;
using Elvozo.Cameras;

namespace Elvozo.Controls;

/// <summary>
/// BaseControllerControl is the base class for the controls that control or show a camera that is set to the TargetCamera property (MouseCameraController, CameraAxisPanel).
/// </summary>
public abstract class BaseControllerControl : Control
{
    /// <summary>
    /// TargetCameraProperty is dependency property for <see cref="TargetCamera"/> property.
    /// </summary>
    public static readonly DependencyProperty TargetCameraProperty =
        DependencyProperty.Register("TargetCamera", typeof(BaseCamera), typeof(BaseControllerControl), new FrameworkPropertyMetadata(null, OnTargetCameraPropertyChanged));

    /// <summary>
    /// Gets or sets the camera that is controlled by this control.
    /// </summary>
    public BaseCamera TargetCamera
    {
        get { return (BaseCamera)GetValue(TargetCameraProperty); }
        set { SetValue(TargetCameraProperty, value); }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    protected BaseControllerControl()
    {
        this.IsEnabledChanged += (sender, args) => UpdateEnabled();
    }

    private static void OnTargetCameraPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BaseControllerControl)d).OnTargetCameraChanged((BaseCamera)e.OldValue, (BaseCamera)e.NewValue);
    }

    /// <summary>
    /// Called when the TargetCamera is changed.
    /// </summary>
    protected virtual void OnTargetCameraChanged(BaseCamera oldCamera, BaseCamera newCamera)
    {
        UpdateEnabled();
    }

    /// <summary>
    /// Called when the IsEnabled or TargetCamera is changed; derived controls update their state here.
    /// </summary>
    protected virtual void UpdateEnabled()
    {
    }
}
