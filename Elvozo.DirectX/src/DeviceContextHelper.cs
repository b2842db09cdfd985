using System;
using System.Diagnostics;
using System.Threading;
using SharpDX.Direct3D11;

/// <summary>
/// DeviceContextHelper waits until the GPU has completed all commands that were sent to a device context.
/// </summary>
internal static class DeviceContextHelper
{
    /// <summary>
    /// Flushes the device context (given by its native pointer) and waits until the GPU completes the commands or until timeoutMs passes.
    /// Returns true when the rendering was completed.
    /// </summary>
    public static bool Flush(IntPtr deviceContextNativePointer, int timeoutMs)
    {
        if (deviceContextNativePointer == IntPtr.Zero)
            return false;

        var deviceContext = new DeviceContext(deviceContextNativePointer);

        // The wrapper does not own the native context, so a reference is added for the one released by Dispose.
        ((SharpDX.IUnknown)deviceContext).AddReference();

        try
        {
            using (var device = deviceContext.Device)
            using (var query = new Query(device, new QueryDescription { Type = QueryType.Event, Flags = QueryFlags.None }))
            {
                deviceContext.End(query);
                deviceContext.Flush();

                var stopwatch = Stopwatch.StartNew();

                while (!deviceContext.IsDataAvailable(query, AsynchronousFlags.DoNotFlush))
                {
                    if (stopwatch.ElapsedMilliseconds > timeoutMs)
                        return false;

                    Thread.Yield();
                }

                return true;
            }
        }
        finally
        {
            deviceContext.Dispose();
        }
    }
}
