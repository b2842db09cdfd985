using System;
using System.Threading;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SharedDXResourceWrapper wraps a DirectX resource (shader, input layout, texture view ...) so that it can be shared by more users.
    /// The wrapper starts with one reference; each AddRef adds a reference and each Dispose releases one.
    /// When the last reference is released, the wrapped Resource is disposed.
    /// </summary>
    /// <typeparam name="T">Type of the wrapped resource</typeparam>
    public class SharedDXResourceWrapper<T> : DisposableDXResource, ISharedDXResource, IDisposable
        where T : class, IDisposable
    {
        private int _referencesCount = 1;

        /// <summary>
        /// Gets the wrapped resource.
        /// </summary>
        public T Resource { get; private set; }

        /// <summary>
        /// Gets the number of references that were not yet released.
        /// </summary>
        public int ReferencesCount { get { return _referencesCount; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="SharedDXResourceWrapper{T}"/> class.
        /// </summary>
        /// <param name="resource">Wrapped resource</param>
        /// <param name="name">Name of the resource</param>
        public SharedDXResourceWrapper(T resource, string name)
            : base(name)
        {
            Resource = resource;
        }

        /// <summary>
        /// Adds a reference to this resource. Each AddRef must be paired with a call to Dispose.
        /// </summary>
        public void AddRef()
        {
            Interlocked.Increment(ref _referencesCount);
        }

        /// <summary>
        /// Releases one reference; the wrapped resource is disposed when no reference is left.
        /// </summary>
        public new void Dispose()
        {
            if (IsDisposed || Interlocked.Decrement(ref _referencesCount) > 0)
                return;

            base.Dispose();
        }

        /// <summary>
        /// Releases all references and disposes the wrapped resource.
        /// </summary>
        public void DisposeAllReferences()
        {
            Interlocked.Exchange(ref _referencesCount, 0);
            base.Dispose();
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed && Resource != null)
                Resource.Dispose();

            base.Dispose(disposing);
        }
    }
}
