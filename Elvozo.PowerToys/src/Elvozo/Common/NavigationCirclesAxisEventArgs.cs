using System;
using System.Windows.Media.Media3D;

namespace Elvozo.Common;

/// <summary>
///  EventArgs for NavigationCircle.RotationStarted event
/// </summary>
/// <seealso cref="System.EventArgs" />
public class NavigationCirclesAxisEventArgs : EventArgs
{
    /// <summary>
    /// Gets the name of the axis.
    /// Can be set to X, Y or Z.
    /// </summary>
    /// <value>
    /// The name of the axis.
    /// </value>
    public string AxisName { get; private set; }

    /// <summary>
    /// Gets the axis direction.
    /// </summary>
    /// <value>
    /// The axis direction.
    /// </value>
    public Vector3D AxisDirection { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether user interaction should be canceled.
    /// </summary>
    /// <value>
    ///   <c>true</c> if user interaction should be canceled; otherwise, <c>false</c>.
    /// </value>
    public bool CancelEventHandling { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="NavigationCirclesAxisEventArgs"/> class.
    /// </summary>
    /// <param name="axisName">Name of the axis. Can be set to X, Y or Z.</param>
    /// <param name="axisDirection">The axis direction.</param>
    public NavigationCirclesAxisEventArgs(string axisName, Vector3D axisDirection)
    {
        AxisName = axisName;
        AxisDirection = axisDirection;

        CancelEventHandling = false;
    }
}
