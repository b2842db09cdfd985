using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Logs;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Utilities;
using Matrix = SharpDX.Matrix;
using Ray = SharpDX.Ray;
using Vector3 = SharpDX.Vector3;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// SimpleWpfModel3DSceneNode represents a simple node that does not contain any object for rendering and only holds its child objects.
    /// </summary>
    public class SimpleWpfModel3DSceneNode : BaseWpfObjectNode
    {
        /// <summary>
        /// Gets the Model3D that was used to create this SceneNode.
        /// </summary>
        public Model3D Model3D { get; private set; }

        public SimpleWpfModel3DSceneNode(Model3D model3D, string name = null)
            : base(model3D, name)
        {
            Model3D = model3D;
        }


        /// <summary>
        /// CollectRenderableObjects
        /// </summary>
        public override void CollectRenderableObjects()
        {
            // This node draws nothing itself; its queue comes only from the custom rendering
            // queue, and children render on their own.
            _customRenderingQueue = GetCustomRenderingQueue();
        }
    }
}
