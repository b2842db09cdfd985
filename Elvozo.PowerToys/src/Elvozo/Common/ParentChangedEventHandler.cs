namespace Elvozo.Common;

/// <summary>
/// Delegate of the ParentChanged event
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">ParentChangedEventArgs</param>
public delegate void ParentChangedEventHandler(object? sender, ParentChangedEventArgs e);
