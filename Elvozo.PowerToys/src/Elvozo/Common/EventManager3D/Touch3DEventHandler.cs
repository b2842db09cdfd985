namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Touch3DEventHandler
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">Touch3DEventArgs</param>
public delegate void Touch3DEventHandler(object? sender, Touch3DEventArgs e);
