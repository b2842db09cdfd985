namespace Elvozo.DirectX
{
    /// <summary>
    /// Texture filtering used by the CommonStates sampler states. The value of each anisotropic member is its anisotropy level.
    /// </summary>
    public enum TextureFilteringTypes
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 3,
        Anisotropic_x2 = 2,
        Anisotropic_x4 = 4,
        Anisotropic_x8 = 8,
        Anisotropic_x16 = 16
    }

    /// <summary>
    /// Filter that is used when a super-sampled back buffer is down-sampled into the final back buffer.
    /// None uses a simple linear down-sampling; the other values use the filtered down-sample post process with the named filter size.
    /// </summary>
    public enum SupersamplingResolveFilterType
    {
        None = 0,
        FilterSize3,
        RotatedFilterSize3,
        FilterSize5,
        RotatedFilterSize5
    }
}
