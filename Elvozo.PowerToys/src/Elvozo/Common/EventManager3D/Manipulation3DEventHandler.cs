using System.Windows.Input;

namespace Elvozo.Common.EventManager3D;

/// <summary>
/// Delegate for attached events on Visual3D objects.
/// </summary>
/// <typeparam name="T">T must be derived from InputEventArgs</typeparam>
/// <param name="sender">Sender</param>
/// <param name="e">Generic event argument</param>
public delegate void Manipulation3DEventHandler<T>(object? sender, Manipulation3DEventArgs<T> e) where T : InputEventArgs;
