using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// MouseWheel3DEventArgs is used for the 3D MouseWheel event.
/// </summary>
public class MouseWheel3DEventArgs : Mouse3DEventArgs
{
    /// <summary>
    /// Gets the WPF mouse wheel event data.
    /// </summary>
    public new MouseWheelEventArgs MouseData => (MouseWheelEventArgs)base.MouseData;

    /// <summary>
    /// Initializes a new instance of the <see cref="MouseWheel3DEventArgs"/> class.
    /// </summary>
    public MouseWheel3DEventArgs(MouseWheelEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
        : base(mouseData, currentMousePosition, hitEventSource3D, rayHitResult)
    {
    }
}
