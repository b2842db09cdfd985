namespace Elvozo.Common.EventManager3D;

/// <summary>
/// MouseButton3DEventHandler
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">MouseButton3DEventArgs</param>
public delegate void MouseButton3DEventHandler(object? sender, MouseButton3DEventArgs e);
