using System.Collections.Generic;
using Elvozo.DirectX.Lights;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// IMultiPassEffect is implemented by effects that may need more than one rendering pass to render all the lights.
    /// </summary>
    public interface IMultiPassEffect
    {
        /// <summary>
        /// Returns the number of rendering passes that are needed to render the objects with the specified lights.
        /// </summary>
        int GetRequiredRenderingPassesCount(IList<ILight> lights, RenderingContext renderingContext);

        /// <summary>
        /// Prepares the effect for the rendering pass with the specified index (index 0 is prepared by ApplyPerFrameSettings).
        /// </summary>
        void ApplyRenderingPass(int renderingPassIndex, RenderingContext renderingContext);
    }
}
