// Stand-in: WpfInteropSettings holds the settings of DXViewportView for sharing a WPF Viewport3D between views.
// IsSharingEnabled works as its name says. UpdateLineThickness is called when the DXScene's hardware 3D line settings change;
// updating the toolkit's WPF line meshes is done by the toolkit's LinesUpdater, which is internal to the toolkit, so it changes nothing here.
using System.Windows.Controls;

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
        /// Called when the line settings of the DXScene that shows the viewport change (see the note at the top of the file).
        /// </summary>
        public void UpdateLineThickness(Viewport3D viewport3D)
        {
        }
    }
}
