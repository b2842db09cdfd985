/*
 * Carries the previous and the new parent DependencyObject of a parent change; the constructor
 * sets both once.
 */
using System;
using System.Windows;

namespace Elvozo.Common;

public class ParentChangedEventArgs : EventArgs
{
    public DependencyObject OldParent { get; private set; }
    public DependencyObject NewParent { get; private set; }

    public ParentChangedEventArgs(DependencyObject oldParent, DependencyObject newParent)
    {
        OldParent = oldParent;
        NewParent = newParent;
    }
}
