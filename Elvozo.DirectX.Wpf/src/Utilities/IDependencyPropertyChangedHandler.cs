using System.Windows;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Implemented by objects that are told by a DependencyPropertyChangedManager when a tracked DependencyProperty changes.
    /// </summary>
    public interface IDependencyPropertyChangedHandler
    {
        void OnDependencyPropertyChanged(DependencyProperty dependencyProperty);
    }
}
