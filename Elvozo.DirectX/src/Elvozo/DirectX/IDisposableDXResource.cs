using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// IDisposableDXResource is a disposable <see cref="IDXResource"/> that reports its disposal state.
    /// </summary>
    public interface IDisposableDXResource : IDXResource, IDisposable
    {
        /// <summary>
        /// Gets a boolean value that specifies whether the current instance has been disposed.
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Occurs when the current instance is disposing.
        /// </summary>
        event EventHandler<EventArgs> Disposing;
    }
}
