using System.Windows.Controls;
using Elvozo.Utilities;

namespace Elvozo.DirectX.Controls
{
    public class WpfInteropSettings
    {
        public static readonly WpfInteropSettings Instance = new WpfInteropSettings();

        /// <summary>
        /// When true (default) the DXViewportView that shows a Viewport3D is stored in the DXViewportView.DXViewportViewProperty of the Viewport3D;
        /// otherwise it is stored in the Viewport3D.Tag.
        /// </summary>
        public bool IsSharingEnabled { get; set; }

        private WpfInteropSettings()
        {
            IsSharingEnabled = true;
        }

        /// <summary>
        /// Called when the DXScene that shows the viewport creates its device and when its hardware 3D line settings change:
        /// the toolkit's LinesUpdater brings its software line meshes up to date now.
        /// </summary>
        public void UpdateLineThickness(Viewport3D viewport3D)
        {
            LinesUpdater.Instance.Refresh(doUpdateNow: true);
        }
    }
}
