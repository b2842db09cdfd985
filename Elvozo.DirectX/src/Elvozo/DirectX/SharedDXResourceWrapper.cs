using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SharedDXResourceWrapper wraps a DirectX resource (shader, input layout, texture view ...) so that it can be shared by more users.
    /// The references are counted as in <see cref="SharedDXDeviceResource"/>: when the last reference is released, the wrapped Resource is disposed.
    /// </summary>
    /// <typeparam name="T">Type of the wrapped resource</typeparam>
    public class SharedDXResourceWrapper<T> : SharedDXDeviceResource
        where T : class, IDisposable
    {
        /// <summary>
        /// Gets the wrapped resource.
        /// </summary>
        public T Resource { get; private set; }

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

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed && Resource != null)
                Resource.Dispose();

            base.Dispose(disposing);
        }
    }
}
