using System;
using System.Runtime.InteropServices;

namespace Elvozo.DirectX
{
    /// <summary>
    /// COM interop declaration of the DXGI graphics analysis interface (programmatic frame capture in graphics debugging tools).
    /// </summary>
    internal static class GraphicsAnalysisInterop
    {
        [ComImport]
        [Guid("9f251514-9d4d-4902-9d60-18988ab7d4b5")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDXGraphicsAnalysis
        {
            void BeginCapture();

            void EndCapture();
        }
    }

    /// <summary>
    /// Native functions used by the DXEngine.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("dxgi.dll", ExactSpelling = true)]
        public static extern int DXGIGetDebugInterface1(int flags, ref Guid riid, out IntPtr pDebug);
    }
}
