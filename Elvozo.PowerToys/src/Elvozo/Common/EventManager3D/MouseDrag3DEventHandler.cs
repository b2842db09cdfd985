namespace Elvozo.Common.EventManager3D;

/// <summary>
/// MouseDrag3DEventHandler
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">MouseDrag3DEventArgs</param>
public delegate void MouseDrag3DEventHandler(object? sender, MouseDrag3DEventArgs e);
