using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// IDiffuseTextureMaterial is implemented by materials that use a diffuse texture.
    /// </summary>
    public interface IDiffuseTextureMaterial
    {
        /// <summary>
        /// Gets the diffuse textures.
        /// </summary>
        ShaderResourceView[] DiffuseTextures { get; }

        /// <summary>
        /// Gets the sampler states for the textures (when null the default sampler is used).
        /// </summary>
        SamplerState[] SamplerStates { get; }

        /// <summary>
        /// Gets the BlendState that is used to render the texture (when null the default blend state is used).
        /// </summary>
        BlendState TextureBlendState { get; }

        /// <summary>
        /// Gets the alpha value under which the pixels are clipped (0 disables clipping).
        /// </summary>
        float AlphaClipThreshold { get; }
    }
}
