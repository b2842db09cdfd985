namespace Elvozo.DirectX
{
    /// <summary>
    /// IDXDeviceResource is a resource that is created on a <see cref="DXDevice"/>.
    /// </summary>
    public interface IDXDeviceResource : IDisposableDXResource
    {
        /// <summary>
        /// Gets a boolean value that specifies whether InitializeResources was called.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Initializes the resources on the specified device.
        /// </summary>
        void InitializeResources(DXDevice dxDevice);
    }
}
