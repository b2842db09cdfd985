using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// CustomRenderablePrimitive class can be used to render custom actions or inject code into DirectX rendering.
    /// </summary>
    /// <remarks>
    /// This class can be used to add RenderActions to <see cref="DXSceneDeviceBuffer.RenderActionsQueue"/> so that custom code can be executed on
    /// each DXScene frame update.
    /// <para>
    /// Another use of CustomRenderablePrimitive could be to inject some rendering code into DXScene, for example include some custom rendering of points or thick lines
    /// to an opaque or transparent object queues.
    /// </para>
    /// </remarks>
    public class CustomRenderablePrimitive : RenderablePrimitiveBase
    {
        private readonly Action<RenderingContext, object> _renderAction;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="renderAction">Render action to be executed when rendering this object.</param>
        /// <param name="originalObject">Any object to be stored in the OriginalObject property. OriginalObject is used when DXScene is rendered to determine some rendering properties. For example in adds outline or selection around the rendered object.</param>
        /// <exception cref="System.ArgumentNullException">renderAction</exception>
        public CustomRenderablePrimitive(Action<RenderingContext, object> renderAction, object originalObject = null)
            : base(null, originalObject)
        {
            if (renderAction == null)
                throw new ArgumentNullException("renderAction");

            _renderAction = renderAction;
        }

        public override void RenderGeometry(RenderingContext renderingContext)
        {
            // Receives the stored OriginalObject, so one delegate can serve several primitives and
            // tell them apart.
            _renderAction(renderingContext, OriginalObject);
        }
    }
}
