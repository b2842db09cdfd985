using System;
using System.Threading;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Encapsulates basic functionality of <see cref="System.IDisposable"/> type.
    /// Extends <see cref="DXResourceBase"/> with properties IsDisposed, IsDisposeing, Disposeing event and
    /// virtual Dispose(bool disposeing) method and protected disposables property.
    /// </summary>
    public class DisposableDXResource : DXResourceBase, IDisposableDXResource
    {
        bool _isDisposed;
        bool _isDisposing;

        /// <summary>
        /// Gets a boolean value that specifies whether the current instance has been disposed.
        /// </summary>
        public bool IsDisposed { get { return _isDisposed; } private set { _isDisposed = value; } }

        /// <summary>
        /// Gets a boolean value that specifies whether the current instance is disposing.
        /// </summary>
        public bool IsDisposing { get { return _isDisposing; } private set { _isDisposing = value; } }


        event EventHandler<EventArgs> _disposing;


        /// <summary>
        /// Occurs when the current instance is disposing.
        /// </summary>
        public event EventHandler<EventArgs> Disposing
        {
            // The add and remove accessors use lock-free compare-and-swap loops: each retries
            // until no other thread replaced the delegate between the read and the swap.
            add
            {
                EventHandler<EventArgs> initialHandler = _disposing;
                EventHandler<EventArgs> computedHandler, currentHandler;
                do
                {
                    currentHandler = initialHandler;
                    computedHandler = (EventHandler<EventArgs>)Delegate.Combine(currentHandler, value);
                    initialHandler = Interlocked.CompareExchange(ref _disposing, computedHandler, currentHandler);
                } while (initialHandler != currentHandler);
            }

            remove
            {
                EventHandler<EventArgs> initialHandler = _disposing;
                EventHandler<EventArgs> computedHandler, currentHandler;
                do
                {
                    currentHandler = initialHandler;
                    computedHandler = (EventHandler<EventArgs>)Delegate.Remove(currentHandler, value);
                    initialHandler = Interlocked.CompareExchange(ref _disposing, computedHandler, currentHandler);
                } while (initialHandler != currentHandler);
            }
        }


        private DisposeList _disposeList;

        /// <summary>
        /// Gets the object that contains object whioch must be disposed when this type is disposed.
        /// </summary>
        protected DisposeList disposables { get { if (_disposeList == null) _disposeList = new DisposeList(); return _disposeList; } }


        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableDXResource"/> class.
        /// </summary>
        protected DisposableDXResource()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableDXResource"/> type.
        /// </summary>
        /// <param name="name">Name</param>
        public DisposableDXResource(string name)
            : base(name)
        {
        }



        /// <summary>
        /// Performs tasks associated with freeing, releasing or resetting unmanaged resources.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "The analyser does not want if statements in the Dipose method and acepts only Dispose that only calls 'Dispose(true); GC.SuppressFinalize(this)' - if any other statement is in Dispose then this is a waring")]
        public void Dispose()
        {
            // A nested Dispose call from a handler or an owned object returns immediately, which
            // prevents recursion.
            if (IsDisposing) // This means that re-entrant Dispose is called; calling Dispose from Dispose is OK
                return;

            IsDisposing = true;

            Dispose(true);
            // IsDisposed is set only after Dispose(true) finishes, so derived overrides still see
            // false while they run.
            IsDisposed = true;
            System.GC.SuppressFinalize(this);
            IsDisposing = false;
        }


        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose after completion does nothing here, although derived overrides run
            // their own code before reaching this check.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    // Free managed resources
                    var disposingEvent = _disposing;
                    if (disposingEvent != null)
                        disposingEvent(this, EventArgs.Empty);

                    if (_disposeList != null)
                        _disposeList.Dispose();
                }
            }
            catch { } // Just to be safe
        }
    }
}
