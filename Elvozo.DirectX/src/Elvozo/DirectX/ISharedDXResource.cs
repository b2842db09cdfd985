namespace Elvozo.DirectX
{
    /// <summary>
    /// ISharedDXResource is a resource with references counting: AddRef adds a reference, Dispose releases one,
    /// and the resource is disposed when the last reference is released.
    /// </summary>
    public interface ISharedDXResource : IDisposableDXResource
    {
        /// <summary>
        /// Gets the number of references that were not yet released.
        /// </summary>
        int ReferencesCount { get; }

        /// <summary>
        /// Adds a reference; each AddRef must be paired with a call to Dispose.
        /// </summary>
        void AddRef();

        /// <summary>
        /// Releases all references and disposes the resource.
        /// </summary>
        void DisposeAllReferences();
    }
}
