using System.Windows;

namespace Elvozo.Common.Cameras;

/// <summary>
/// PreviewCameraChangedRoutedEventArgs is used as argument for PreviewCameraChangedEvent.
/// </summary>
public class PreviewCameraChangedRoutedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Gets the new value of the changed property.
    /// </summary>
    public object NewValue { get; private set; }

    /// <summary>
    /// Gets the old value of the changed property.
    /// </summary>
    public object OldValue { get; private set; }

    /// <summary>
    /// Gets the DependencyProperty that is going to change.
    /// </summary>
    public DependencyProperty Property { get; private set; }


    /// <summary>
    /// Initializes a new <see cref="PreviewCameraChangedRoutedEventArgs" /> class.
    /// </summary>
    public PreviewCameraChangedRoutedEventArgs() : base(Elvozo.Cameras.BaseCamera.PreviewCameraChangedEvent)
    {
    }

    /// <summary>
    /// Initializes a new <see cref="PreviewCameraChangedRoutedEventArgs" /> class.
    /// </summary>
    /// <param name="property">Dependency property</param>
    /// <param name="oldValue">Old value of the dependency property</param>
    /// <param name="newValue">New value of the dependency property</param>
    public PreviewCameraChangedRoutedEventArgs(DependencyProperty property, object oldValue, object newValue) : base(Elvozo.Cameras.BaseCamera.PreviewCameraChangedEvent)
    {
        // Property, OldValue and NewValue are set only here, in the other constructor and in
        // SetChangeInfo; the parameterless constructor leaves them null until SetChangeInfo is
        // called.
        Property = property;
        OldValue = oldValue;
        NewValue = newValue;

        // Handled is set explicitly so every change starts unhandled, matching what SetChangeInfo
        // does on reuse.
        Handled = false;
    }

    /// <summary>
    /// Initializes a new <see cref="PreviewCameraChangedRoutedEventArgs" /> class.
    /// </summary>
    /// <param name="source">RoutedEvenEvent source</param>
    /// <param name="property">Dependency property</param>
    /// <param name="oldValue">Old value of the dependency property</param>
    /// <param name="newValue">New value of the dependency property</param>
    public PreviewCameraChangedRoutedEventArgs(object source, DependencyProperty property, object oldValue, object newValue) : base(Elvozo.Cameras.BaseCamera.PreviewCameraChangedEvent, source)
    {
        Property = property;
        OldValue = oldValue;
        NewValue = newValue;

        Handled = false;
    }

    /// <summary>
    /// Refills this instance for a later camera change instead of allocating new event data; the
    /// routed event and source stay as set at construction.
    /// </summary>
    internal void SetChangeInfo(DependencyProperty property, object oldValue, object newValue)
    {
        Property = property;
        OldValue = oldValue;
        NewValue = newValue;

        // Reset because this object is reused: a handler that marked the previous change handled
        // would otherwise make the new change look handled before any handler sees it.
        Handled = false;
    }
}
