using System;
using System.Windows;
using System.Windows.Data;

/// <summary>
/// PropertyWatcher binds its Value dependency property to a property of the owner object (defined by a PropertyPath)
/// and raises the Changed event when the value of that property changes.
/// </summary>
internal sealed class PropertyWatcher : DependencyObject, IDisposable
{
    private WeakReference _sourceDependencyObjectWeakReference;
    private bool _checkIfValueChanged;

    public event EventHandler Changed;

    /// <summary>
    /// Using a DependencyProperty as the backing store for Value.  This enables animation, styling, binding, etc...
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("SourceValue", typeof(object), typeof(PropertyWatcher), new FrameworkPropertyMetadata(null, OnSourceValuePropertyChanged));

    /// <summary>
    /// The source value is bound to this property.
    /// </summary>
    public object Value
    {
        get { return GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }
    }


    public DependencyObject Owner
    {
        get
        {
            if (_sourceDependencyObjectWeakReference == null)
                return null;

            try
            {
                return _sourceDependencyObjectWeakReference.Target as DependencyObject;
            }
            catch (Exception) // This can happen if WeakReference is no longer valid
            {
                return null;
            }
        }
    }

    private static void OnSourceValuePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var watcher = (PropertyWatcher)sender;

        if (watcher._checkIfValueChanged)
        {
            if (e.OldValue == e.NewValue)
                return;
        }

        if (watcher._sourceDependencyObjectWeakReference == null)
            return;

        if (watcher.Changed != null)
            watcher.Changed(watcher, EventArgs.Empty);
    }

    public PropertyWatcher(DependencyObject sourceDependanceObject, PropertyPath propertyPath, bool checkIfValueChanged)
    {
        if (sourceDependanceObject == null)
            throw new ArgumentNullException("sourceDependanceObject");

        if(propertyPath == null)
            throw new ArgumentNullException("propertyPath");

        _sourceDependencyObjectWeakReference = new WeakReference(sourceDependanceObject);
        _checkIfValueChanged = checkIfValueChanged;

        // PropertyWatcher object does not need a parent dependency object to get the binding updated.
        // This is possible because we set the source of the binding to the sourceDependanceObject - that is the object from which we need the value.
        var binding = new Binding()
        {
            Path = propertyPath,
            Mode = BindingMode.OneWay,
            Source = sourceDependanceObject
        };

        BindingOperations.SetBinding(this, ValueProperty, binding);
    }

    public void Dispose()
    {
        _sourceDependencyObjectWeakReference = null; // This will also set Owner to null

        BindingOperations.ClearBinding(this, ValueProperty);
    }
}
