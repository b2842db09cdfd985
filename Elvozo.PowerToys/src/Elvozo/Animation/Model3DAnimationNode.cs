/*
 * Animation node that keeps the Model3D it animates, passing it to the Transform3DAnimationNode
 * base and exposing it as a read-only property.
 */
using System;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation
{
    public class Model3DAnimationNode : Transform3DAnimationNode
    {
        public Model3D Model3D { get; private set; }

        public Model3DAnimationNode(Model3D model3D)
            : base(model3D)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            this.Model3D = model3D;
        }
    }
}
