using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Animation
{
    /// <summary>
    /// Visual3DAnimationNode can animate Visual3D objects (ModelVisual3D or ModelUIElement3D).
    ///
    /// The Visual3DAnimationNode constructor takes one parameter - target Visual3D - that will be transformed.
    /// </summary>
    public class Visual3DAnimationNode : Transform3DAnimationNode
    {
        /// <summary>
        /// Gets the target Visual3D object that is being transformed.
        /// </summary>
        /// <value>The target Visual3D object that is being transformed.</value>
        public Visual3D Visual3D { get; private set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="Visual3DAnimationNode"/> class.
        /// Value of the AnimationNodeBase.AnimationTarget property is set to the specified visual3D object.
        /// </summary>
        /// <param name="visual3D">Visual3D that will be transformed.(can be ModelVisual3D or ModelUIElement3D)</param>
        public Visual3DAnimationNode(Visual3D visual3D)
            : base(visual3D)
        {
            if (visual3D == null)
                throw new ArgumentNullException("visual3D");

            this.Visual3D = visual3D;
        }
    }
}
