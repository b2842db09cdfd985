namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Defines the type of a texture map that is used by a material.
    /// </summary>
    public enum TextureMapTypes
    {
        /// <summary>
        /// Unknown texture map
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Diffuse color map
        /// </summary>
        DiffuseColor,

        /// <summary>
        /// Base color map
        /// </summary>
        BaseColor,

        /// <summary>
        /// Albedo map
        /// </summary>
        Albedo,

        /// <summary>
        /// Metalness map
        /// </summary>
        Metalness,

        /// <summary>
        /// Roughness map
        /// </summary>
        Roughness,

        /// <summary>
        /// Glossiness map
        /// </summary>
        Glossiness,

        /// <summary>
        /// Ambient occlusion map
        /// </summary>
        AmbientOcclusion,

        /// <summary>
        /// Normal map
        /// </summary>
        NormalMap,

        /// <summary>
        /// Emissive map
        /// </summary>
        Emissive,

        /// <summary>
        /// Environment cube map
        /// </summary>
        EnvironmentCubeMap,

        /// <summary>
        /// Map with ambient occlusion, roughness and metalness in red, green and blue channels
        /// </summary>
        OcclusionRoughnessMetalness,

        /// <summary>
        /// Map with roughness and metalness (in green and blue channels)
        /// </summary>
        RoughnessMetalness,

        /// <summary>
        /// Map with metalness and roughness
        /// </summary>
        MetalnessRoughness
    }
}
