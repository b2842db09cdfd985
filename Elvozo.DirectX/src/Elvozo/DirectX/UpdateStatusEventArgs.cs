using DXSceneChangeNotifications = Elvozo.DirectX.DXScene.ChangeNotifications;

namespace Elvozo.DirectX
{
    /// <summary>
    /// EventArgs for UpdateStatus events
    /// </summary>
    public class UpdateStatusEventArgs : System.EventArgs
    {
        /// <summary>
        /// DXSceneDirtyFlags
        /// </summary>
        public DXSceneChangeNotifications DXSceneDirtyFlags { get; internal set; }

        /// <summary>
        /// IsRenderNeeded
        /// </summary>
        public bool IsRenderNeeded { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dxSceneDirtyFlags">DXSceneDirtyFlags</param>
        /// <param name="isRenderNeeded">IsRenderNeeded</param>
        public UpdateStatusEventArgs(DXSceneChangeNotifications dxSceneDirtyFlags, bool isRenderNeeded)
        {
            // DXSceneDirtyFlags can only be set internally. IsRenderNeeded is publicly settable,
            // so event handlers can change whether a render is requested.
            DXSceneDirtyFlags = dxSceneDirtyFlags;
            IsRenderNeeded = isRenderNeeded;
        }
    }
}
