namespace Elvozo.Common.EventManager3D;

/// <summary>
/// MouseWheel3DEventHandler
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">MouseWheel3DEventArgs</param>
public delegate void MouseWheel3DEventHandler(object? sender, MouseWheel3DEventArgs e);
