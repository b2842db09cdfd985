using System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// IWpfVisual3DSource interface is implemented by any object that creates WPF Visual3D objects.
    /// </summary>
    public interface IWpfVisual3DSource
    {
        /// <summary>
        /// GetWpfVisual3D method returns WpfVisual3D for this object
        /// </summary>
        /// <returns>WPF Visual3D</returns>
        Visual3D GetWpfVisual3D();
    }
}
