using System;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Byte buffers reused (per thread) when bitmap pixels are copied into textures.
    /// </summary>
    internal static class TempBuffersCache
    {
        [ThreadStatic]
        private static byte[] _byteBuffer;

        /// <summary>
        /// Returns a buffer with the specified length; the buffer is reused by the next call on the same thread.
        /// </summary>
        public static byte[] GetByteBuffer(int length)
        {
            if (_byteBuffer == null || _byteBuffer.Length != length)
                _byteBuffer = new byte[length];

            return _byteBuffer;
        }
    }
}
