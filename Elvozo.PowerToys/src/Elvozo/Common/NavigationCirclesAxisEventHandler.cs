using System;

namespace Elvozo.Common;

/// <summary>
/// Delegate of the NavigationCircles.AxisChanged event.
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">Event argument that holds changed circle axis</param>
public delegate void NavigationCirclesAxisEventHandler(object? sender, NavigationCirclesAxisEventArgs e);
