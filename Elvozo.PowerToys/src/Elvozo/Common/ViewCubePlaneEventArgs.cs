using System;
using System.Windows.Media.Media3D;
using Elvozo.Controls;

namespace Elvozo.Common;

/// <summary>
/// ViewCubePlaneEventArgs are used as EventArgs for the ViewCubePlanesChanged event
/// </summary>
public class ViewCubePlaneEventArgs : EventArgs
{
    /// <summary>
    /// Gets the <see cref="ViewCubeCameraController.ViewCubePlanes"/>
    /// </summary>
    public ViewCubeCameraController.ViewCubePlanes Plane { get; private set; }

    /// <summary>
    /// Gets the Vector3D with information about the plane normal.
    /// </summary>
    public Vector3D PlaneNormal { get; private set; }


    /// <summary>
    /// Gets or sets a boolean value that indicates whether the handling (or animation performing) of the ViewCubePanes Changed will be canceled.
    /// <para>Default value is false.</para>
    /// </summary>
    public bool CancelEventHandling { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewCubePlaneEventArgs"/> class.
    /// </summary>
    public ViewCubePlaneEventArgs(ViewCubeCameraController.ViewCubePlanes plane, Vector3D planeNormal)
    {
        Plane = plane;
        PlaneNormal = planeNormal;
        CancelEventHandling = false;
    }
}
