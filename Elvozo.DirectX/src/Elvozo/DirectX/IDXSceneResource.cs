namespace Elvozo.DirectX
{
    /// <summary>
    /// IDXSceneResource is a resource that is connected to a <see cref="DXScene"/>.
    /// </summary>
    public interface IDXSceneResource : IDisposableDXResource
    {
        /// <summary>
        /// Gets a boolean value that specifies whether InitializeResources was called.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Initializes the resources for the specified DXScene.
        /// </summary>
        void InitializeResources(DXScene dxScene);
    }
}
