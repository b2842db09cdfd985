using System;

namespace Elvozo.DirectX.Utilities
{
    // The StringBuilderCache keeps a single byte array that is reused
    // when a buffer of the same or smaller size is requested again.
    // Note: StringBuilderCache is not thread safe.
    internal class StringBuilderCache : IDisposable
    {
        private byte[] _bytes;

        /// <summary>
        /// Get a byte array of a specified length
        /// </summary>
        /// <param name="len">minimal length of the returned byte array</param>
        /// <returns>byte array with at least len elements</returns>
        public byte[] GetBytes(int len)
        {
            // The array only grows; a smaller request returns the larger existing array, so
            // callers must use len rather than the array length.
            if (_bytes == null || len > _bytes.Length)
                _bytes = new byte[len];

            return _bytes;
        }

        public void Dispose()
        {
            // After Dispose the next GetBytes allocates a fresh array.
            _bytes = null;
        }

        public StringBuilderCache()
        {
        }

        /// <summary>
        /// One shared instance with no locking, so it must be used from a single thread.
        /// </summary>
        public static StringBuilderCache Instance = new StringBuilderCache();
    }
}
