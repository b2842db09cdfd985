using System;
using System.Collections.Generic;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Implements list for objects that require disposing.
    /// Note that actual list is created upon first add, so if nothing is added it will not allocate space.
    /// Objects are then disposed when this object is disposed.
    /// </summary>
    public sealed class DisposeList : IDisposable
    {
        bool _isDisposed;
        List<IDisposable> _disposableObjects;

        /// <summary>
        /// Adds specified object to the list.
        /// </summary>
        /// <param name="objectToDispose">objectToDispose</param>
        public void Add(IDisposable objectToDispose)
        {
            // A null argument is ignored, so callers can pass optional resources without checking
            // them.
            if (objectToDispose == null)
                return;

            // Adding after disposal throws, since the object would otherwise never be disposed.
            if (_isDisposed)
                throw new ObjectDisposedException("DisposeList was already disposed.");

            if (_disposableObjects == null)
                _disposableObjects = new List<IDisposable>();

            _disposableObjects.Add(objectToDispose);
        }

        /// <summary>
        /// Removes specified object from the list.
        /// </summary>
        /// <param name="objectToRemove">objectToRemove</param>
        /// <returns><c>true</c> if result was removed; otherwise <c>false</c></returns>
        public bool Remove(IDisposable objectToRemove)
        {
            if (_disposableObjects == null)
                return false;

            return _disposableObjects.Remove(objectToRemove);
        }


        /// <summary>
        /// Performs tasks associated with freeing, releasing or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            // An empty list returns without setting _isDisposed, so later Add calls still succeed.
            if (_disposableObjects == null)
                return;


            // Objects are disposed in reverse order of addition, so later objects, which may
            // depend on earlier ones, go first. An exception stops the loop and leaves the list
            // undisposed.
            for (int i = _disposableObjects.Count - 1; i >= 0; --i)
                _disposableObjects[i].Dispose();

            _disposableObjects = null;
            _isDisposed = true;
        }
    }
}
