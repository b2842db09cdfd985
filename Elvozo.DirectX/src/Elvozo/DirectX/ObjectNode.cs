using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ObjectNode derived classes implement CollectRenderableObjects method.
    /// Each ObjectNode can have a number of child nodes.
    /// </summary>
    public abstract class ObjectNode : SceneNode
    {
        /// <summary>
        /// CollectRenderableObjects is called after the scene has updated its 3D structures (like view or projection matrix, frustum, ...) and
        /// collected all the lights. The ObjectNode then collects all the renderable objects in their UpdateRenderableObjects method and adds them to the parentDXScene.XXXRenderingQueues lists.
        /// The UpdateTriangleSortValue is also calculated before it is added to queue, so the queues can be initialized.
        /// </summary>
        public abstract void CollectRenderableObjects();

        /// <summary>
        /// Gets or sets IsAutomaticallyCollectingRenderableObjectsForChildNodes.
        /// Set this to false if you need to manually implement the rendering.
        /// </summary>
        public bool IsAutomaticallyCollectingRenderableObjectsForChildNodes
        {
            get { return _isAutomaticallyCollectingRenderableObjectsForChildNodes; }
            set { _isAutomaticallyCollectingRenderableObjectsForChildNodes = value; }
        }

        /// <summary>
        /// Gets or sets a CustomRenderingQueue that should be used to render all the renderable objects that are controled by this ObjectNode.
        /// 
        /// An example of use: A Wireframe node sets this CustomRenderingQueue so all the child nodes will be rendered with the CustomRenderingQueue settings
        /// (for example the WireframeEffect is used).
        /// </summary>
        public RenderingQueue CustomRenderingQueue
        {
            get { return _customRenderingQueue; }
            set
            {
                if (_customRenderingQueue == value)
                    return;

                var oldValue = _customRenderingQueue;
                _customRenderingQueue = value;

                // Called only when the value actually changes; derived nodes can react here, for
                // example by collecting renderable objects again.
                OnCustomRenderingQueueChanged(oldValue, value);
            }
        }


        private bool _isAutomaticallyCollectingRenderableObjectsForChildNodes;
        private RenderingQueue _customRenderingQueue;


        /// <summary>
        /// Default constructor that initializes the node with null node name.
        /// </summary>
        protected ObjectNode()
        {
            // Child nodes are collected automatically by default; set this to false to render them
            // by custom code.
            IsAutomaticallyCollectingRenderableObjectsForChildNodes = true;
        }

        /// <summary>
        /// Constructor that initializes the node with specified name.
        /// </summary>
        /// <param name="name">node name</param>
        protected ObjectNode(string name)
            : base(name)
        {
            IsAutomaticallyCollectingRenderableObjectsForChildNodes = true;
        }

        /// <summary>
        /// This method is called when CustomRenderingQueue property is changed.
        /// </summary>
        /// <param name="oldRenderingQueue">previous RenderingQueue value</param>
        /// <param name="newRenderingQueue">new RenderingQueue value</param>
        protected virtual void OnCustomRenderingQueueChanged(RenderingQueue oldRenderingQueue, RenderingQueue newRenderingQueue)
        {
        }

        /// <summary>
        /// GetDetailsText method returns formated details (like name, bounds, transform, materials, mesh info, dirty flags) so that the string could be directly written to the Text property of a TextBlock.
        /// </summary>
        /// <param name="showBounds">Set to true to show bounds information</param>
        /// <param name="showTransform">Set to true to show transform information</param>
        /// <param name="showDirtyFlags">Set to true to get info about dirtyFlags</param>
        /// <param name="showMaterialInfo">Set to true to show materials information</param>
        /// <param name="showMeshInfo">Set to true to show mesh information</param>
        /// <returns>formated details</returns>
        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            // The custom queue name goes after the base text, and only when material info is
            // requested.
            string detailsText = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            if (showMaterialInfo && CustomRenderingQueue != null)
                detailsText += " CustomRenderingQueue: " + CustomRenderingQueue.Name;

            return detailsText;
        }
    }
}
