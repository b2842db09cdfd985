namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// Base class for light classes
    /// </summary>
    public class LightBase : ILight
    {
        private SceneNode _parentSceneNode;

        /// <summary>
        /// Gets or sets the parent SceneNode object.
        /// </summary>
        public SceneNode ParentSceneNode
        {
            get { return _parentSceneNode; }
            set { _parentSceneNode = value; }
        }

        private bool _isEnabled;

        /// <summary>
        /// Gets or sets a bool value that specifies if this light is currently activated
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        /// <summary>
        /// LightBase constructor
        /// </summary>
        public LightBase()
        {
            // New lights start enabled, so a light added to a scene takes part in lighting until
            // IsEnabled is cleared.
            IsEnabled = true;
        }
    }
}
