using System;
using System.Threading;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SharedDXSceneResource is a <see cref="DXSceneResource"/> that can be shared by more users.
    /// The resource starts with one reference; each AddRef adds a reference and each Dispose releases one.
    /// The resource is disposed when the last reference is released (or when DisposeAllReferences is called).
    /// </summary>
    public class SharedDXSceneResource : DXSceneResource, ISharedDXResource, IDisposable
    {
        private int _referencesCount = 1;

        /// <summary>
        /// Gets the number of references that were not yet released.
        /// </summary>
        public int ReferencesCount { get { return _referencesCount; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="SharedDXSceneResource"/> class.
        /// </summary>
        public SharedDXSceneResource()
        {
        }

        /// <summary>
        /// Adds a reference to this resource. Each AddRef must be paired with a call to Dispose.
        /// </summary>
        public void AddRef()
        {
            Interlocked.Increment(ref _referencesCount);
        }

        /// <summary>
        /// Releases one reference; the resource is disposed when no reference is left.
        /// </summary>
        public new void Dispose()
        {
            if (IsDisposed || Interlocked.Decrement(ref _referencesCount) > 0)
                return;

            base.Dispose();
        }

        /// <summary>
        /// Releases all references and disposes the resource.
        /// </summary>
        public void DisposeAllReferences()
        {
            Interlocked.Exchange(ref _referencesCount, 0);
            base.Dispose();
        }
    }
}
