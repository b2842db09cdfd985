using System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// SceneNodeVisual3D is a Visual3D that shows a DXEngine SceneNode inside a Viewport3D rendered by DXViewportView
    /// (the SceneNode is added to the DXScene in place of the visual's Content; WPF 3D rendering does not show it).
    /// </summary>
    public class SceneNodeVisual3D : ModelVisual3D
    {
        public SceneNode SceneNode { get; set; }

        public SceneNodeVisual3D()
        {
        }

        public SceneNodeVisual3D(SceneNode sceneNode)
        {
            SceneNode = sceneNode;
        }
    }
}
