using System.Collections.Generic;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// MultiMapMaterial is a material that is defined by a list of texture maps (<see cref="TextureMapInfo"/>).
    /// The StandardEffect always renders it with the SuperShader.
    /// The static methods set and remove the texture maps of any <see cref="IMultiMapMaterial"/>.
    /// </summary>
    public class MultiMapMaterial : Material, IMultiMapMaterial, ITransparentMaterial
    {
        /// <summary>
        /// Gets the list of texture maps.
        /// </summary>
        public List<TextureMapInfo> TextureMaps { get; private set; }

        /// <summary>
        /// Gets or sets the BlendState (when null the default blend state is used).
        /// </summary>
        public BlendState BlendState { get; set; }

        /// <summary>
        /// Gets or sets a boolean that specifies if the material is transparent.
        /// </summary>
        public bool HasTransparency { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiMapMaterial"/> class.
        /// </summary>
        public MultiMapMaterial()
        {
            TextureMaps = new List<TextureMapInfo>();
        }

        /// <summary>
        /// Adds the texture map to the material's TextureMaps or replaces the existing map of the same type.
        /// </summary>
        public static void SetTextureMap(IMultiMapMaterial material, TextureMapTypes mapType, ShaderResourceView shaderResourceView, SamplerState samplerState, string textureResourceName = null)
        {
            var textureMapInfo = new TextureMapInfo(mapType, shaderResourceView, samplerState, textureResourceName);

            var maps = material.TextureMaps;
            int index = maps.FindIndex(m => m.MapType == mapType);

            if (index >= 0)
                maps[index] = textureMapInfo;
            else
                maps.Add(textureMapInfo);
        }

        /// <summary>
        /// Adds the texture map (without sampler state) to the material's TextureMaps or replaces the existing map of the same type.
        /// </summary>
        public static void SetTextureMap(IMultiMapMaterial material, TextureMapTypes mapType, ShaderResourceView shaderResourceView, string textureResourceName = null)
        {
            SetTextureMap(material, mapType, shaderResourceView, null, textureResourceName);
        }

        /// <summary>
        /// Removes the texture map of the specified type; returns false when the material has no such map.
        /// </summary>
        public static bool RemoveTextureMap(IMultiMapMaterial material, TextureMapTypes mapType)
        {
            return material.TextureMaps.RemoveAll(m => m.MapType == mapType) > 0;
        }
    }
}
