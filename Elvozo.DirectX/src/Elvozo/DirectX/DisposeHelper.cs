using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DisposeHelper contains helper methods for disposing objects.
    /// </summary>
    public static class DisposeHelper
    {
        /// <summary>
        /// Disposes the object (when it is not null) and sets the reference to null.
        /// </summary>
        /// <param name="disposableObject">reference to the object to dispose</param>
        public static void DisposeAndNullify<T>(ref T disposableObject)
            where T : class, IDisposable
        {
            SharpDX.Utilities.Dispose(ref disposableObject);
        }
    }
}
