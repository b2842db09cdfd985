// This file contains classes for WPF version of DXEngine.
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Models;

namespace Elvozo.DirectX.Utilities
{
    /// <summary>
    /// Class that can be used as EventSource3D in MouseCameraController
    /// to raise camera events (through MouseCameraController) when the mouse moves over Visual3D.
    /// </summary>
    public class VisualEventSource3D : BaseEventSource3D
    {
        /// <summary>
        /// Gets or sets the Visual3D object that will raise events when moving the mouse over it.
        /// </summary>
        public Visual3D TargetVisual3D { get { return _targetVisual3D; } set { _targetVisual3D = value; } }
        private Visual3D _targetVisual3D;

        /// <summary>
        /// Gets or sets the name of the VisualEventSource3D-
        /// </summary>
        public override string Name
        {
            get
            {
                // An explicitly set name wins; otherwise the name comes from the target visual, so
                // renaming the visual changes this name.
                if (base.Name != null)
                    return base.Name;

                if (_targetVisual3D != null)
                    return _targetVisual3D.GetName();

                // Null when neither a name nor a target visual is set.
                return null; 
            }
        }

        /// <summary>
        /// Default constructor.
        /// <para>
        /// If you use this constructor, then you also need to set the <see cref="TargetVisual3D"/> property.
        /// </para>
        /// </summary>
        public VisualEventSource3D()
        {
        }

        /// <summary>
        /// Constructor that sets the <paramref name="targetVisual3D"/> that will be used as raising the events.
        /// </summary>
        /// <param name="targetVisual3D">Visual3D object that will raise events when moving the mouse over it</param>
        public VisualEventSource3D(Visual3D targetVisual3D)
        {
            // Assigning through the property means any logic later added to its setter runs here
            // as well.
            this.TargetVisual3D = targetVisual3D;
        }



        /// <summary>
        /// This methods return true if the target node belongs to this event source.
        /// <para>
        /// Most of the time this method will just check if the target has a correct Tag object.
        /// </para>
        /// <para>
        /// Some more complex scenes will need to add event sources from different libraries (for example from 3DTools)
        /// In this case this method must return true for nodes that belong to this event source.
        /// </para>
        /// </summary>
        /// <param name="hitSceneNode">target scene node</param>
        /// <returns>true if target belongs to this event source</returns>
        public override bool IsMySceneNode(SceneNode hitSceneNode)
        {
            // Read once so the whole walk up the hierarchy tests against the same target, even if
            // the property is reassigned meanwhile.
            Visual3D targetVisual3D = this.TargetVisual3D;

            // Call IsMyWpfObject for all nodes in the hit path until we find the object 
            while (hitSceneNode != null)
            {
                // Nodes that do not wrap a WPF object are skipped, but their parents are still
                // checked.
                var baseWpfObjectNode = hitSceneNode as BaseWpfObjectNode;
                if (baseWpfObjectNode != null && baseWpfObjectNode.IsMyWpfObject(targetVisual3D))
                    return true;

                hitSceneNode = hitSceneNode.ParentNode;
            }

            // Also returned for a null hit node and when no node on the path matches.
            return false; 
        }
    }
}
