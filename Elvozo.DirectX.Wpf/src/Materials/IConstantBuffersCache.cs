namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Implemented by materials that keep the constant buffers filled for them, with the version of the data in the buffers.
    /// </summary>
    public interface IConstantBuffersCache
    {
        SharpDX.Direct3D11.Buffer[] CachedConstantBuffers { get; set; }

        int ConstantBuffersVersion { get; set; }
    }
}
