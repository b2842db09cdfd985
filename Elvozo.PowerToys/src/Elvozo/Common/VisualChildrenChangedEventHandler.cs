namespace Elvozo.Common;

/// <summary>
/// Delegate of the ChildrenChanged event
/// </summary>
/// <param name="sender">Sender</param>
/// <param name="e">VisualChildrenChangedEventArgs</param>
public delegate void VisualChildrenChangedEventHandler(object? sender, VisualChildrenChangedEventArgs e);
