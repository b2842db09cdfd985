using System.Windows;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Implemented by SceneNodes created from a WPF object; used to find the SceneNode of a WPF object.
    /// </summary>
    public interface IWpfObjectNode
    {
        bool IsMyWpfObject(object originalWpfObject);
    }

    /// <summary>
    /// Implemented by SceneNodes that keep the original WPF object and are told when its tracked DependencyProperties change.
    /// </summary>
    public interface IObjectWithOriginalWpfObject : IDependencyPropertyChangedHandler
    {
        DependencyObject GetOriginalWpfObject();
    }
}
