using System.Collections.Generic;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IMultiMapMaterial is implemented by materials that use more texture maps (see <see cref="TextureMapInfo"/>).
    /// </summary>
    public interface IMultiMapMaterial
    {
        /// <summary>
        /// Gets the list of texture maps.
        /// </summary>
        List<TextureMapInfo> TextureMaps { get; }

        /// <summary>
        /// Gets the BlendState (when null the default blend state is used).
        /// </summary>
        BlendState BlendState { get; }
    }
}
