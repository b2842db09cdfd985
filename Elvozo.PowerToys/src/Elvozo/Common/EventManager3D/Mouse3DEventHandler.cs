namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Mouse3DEventHandler
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">Mouse3DEventArgs</param>
public delegate void Mouse3DEventHandler(object? sender, Mouse3DEventArgs e);
