using System;
using System.Windows;
using System.Windows.Data;

namespace Elvozo.DirectX.Utilities
{
    /// <summary>
    /// ChangeMonitor binds one of its own dependency properties to a property path of the target object
    /// and raises PropertyChanged when the bound value changes (also when a Freezable value changes inside, unless skipSubPropertyChanges is true).
    /// </summary>
    internal class ChangeMonitor : DependencyObject, IDisposable
    {
        private static readonly DependencyProperty MonitoredValueProperty =
            DependencyProperty.Register("MonitoredValue", typeof(object), typeof(ChangeMonitor), new PropertyMetadata(null, OnMonitoredValueChanged));

        private readonly bool _skipSubPropertyChanges;
        private bool _isDisposed;

        public event EventHandler PropertyChanged;

        public ChangeMonitor(DependencyObject targetObject, PropertyPath propertyPath, bool skipSubPropertyChanges)
        {
            if (targetObject == null)
                throw new ArgumentNullException(nameof(targetObject));

            _skipSubPropertyChanges = skipSubPropertyChanges;

            var binding = new Binding
            {
                Source = targetObject,
                Path = propertyPath,
                Mode = BindingMode.OneWay
            };

            BindingOperations.SetBinding(this, MonitoredValueProperty, binding);
        }

        private static void OnMonitoredValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var changeMonitor = (ChangeMonitor)d;

            if (changeMonitor._isDisposed)
                return;

            // A change inside a Freezable value comes with the same object as old and new value
            if (changeMonitor._skipSubPropertyChanges && ReferenceEquals(e.OldValue, e.NewValue))
                return;

            changeMonitor.PropertyChanged?.Invoke(changeMonitor, EventArgs.Empty);
        }

        public void Dispose()
        {
            _isDisposed = true;
            PropertyChanged = null;
            BindingOperations.ClearBinding(this, MonitoredValueProperty);
        }
    }
}
