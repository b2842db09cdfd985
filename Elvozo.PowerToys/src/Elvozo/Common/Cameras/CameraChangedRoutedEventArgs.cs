using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;

namespace Elvozo.Common.Cameras;

/// <summary>
/// CameraChangedRoutedEventArgs is used as argument for CameraChangedEvent.
/// </summary>
public class CameraChangedRoutedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Gets the BaseCamera that was changed.
    /// </summary>
    public BaseCamera ChangedCamera { get; private set; }

    /// <summary>
    /// Gets the WPF camera that the BaseCamera sets to its Viewport3D.
    /// </summary>
    public Camera Camera { get; private set; }

    /// <summary>
    /// Initializes a new <see cref="CameraChangedRoutedEventArgs" /> class.
    /// </summary>
    /// <param name="baseCamera">changed BaseCamera (also the event source)</param>
    /// <param name="camera">WPF camera</param>
    public CameraChangedRoutedEventArgs(BaseCamera baseCamera, Camera camera) : base(BaseCamera.CameraChangedEvent, baseCamera)
    {
        ChangedCamera = baseCamera;
        Camera = camera;
    }

    /// <summary>
    /// Refills this instance for a later camera change; Handled starts false again.
    /// </summary>
    internal void SetChangeInfo(BaseCamera baseCamera, Camera camera)
    {
        ChangedCamera = baseCamera;
        Camera = camera;
        Handled = false;
    }
}
