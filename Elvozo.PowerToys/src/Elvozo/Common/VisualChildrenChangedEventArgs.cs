using System;
using System.Windows;

namespace Elvozo.Common;

/// <summary>
/// VisualChildrenChangedEventArgs is used as EventArgs for the VisualChildrenChanged event
/// </summary>
public class VisualChildrenChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the visual that is being added.
    /// </summary>
    public DependencyObject VisualAdded { get; private set; }

    /// <summary>
    /// Gets the visual that is being removed.
    /// </summary>
    public DependencyObject VisualRemoved { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="VisualChildrenChangedEventArgs"/> class.
    /// </summary>
    public VisualChildrenChangedEventArgs(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        VisualAdded = visualAdded;
        VisualRemoved = visualRemoved;
    }
}
