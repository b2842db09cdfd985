using System.Windows.Input;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// MouseButton3DEventArgs is used for the 3D mouse button events (MouseDown, MouseUp, MouseClick, MouseDoubleClick).
/// </summary>
public class MouseButton3DEventArgs : Mouse3DEventArgs
{
    /// <summary>
    /// Gets the WPF mouse button event data.
    /// </summary>
    public new MouseButtonEventArgs MouseData => (MouseButtonEventArgs)base.MouseData;

    /// <summary>
    /// Initializes a new instance of the <see cref="MouseButton3DEventArgs"/> class.
    /// </summary>
    public MouseButton3DEventArgs(MouseButtonEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, RayHitTestResult rayHitResult)
        : base(mouseData, currentMousePosition, hitEventSource3D, rayHitResult)
    {
    }
}
