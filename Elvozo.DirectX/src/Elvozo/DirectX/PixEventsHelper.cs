using System.Runtime.InteropServices;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Marks groups of rendering commands with named events that are shown in graphics debugging tools (PIX).
    /// </summary>
    internal static class PixEventsHelper
    {
        [DllImport("d3d9.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int D3DPERF_BeginEvent(int color, string name);

        [DllImport("d3d9.dll", ExactSpelling = true)]
        private static extern int D3DPERF_EndEvent();

        public static void BeginEvent(Color color, string eventName)
        {
            // D3DCOLOR is 0xAARRGGBB, which is the BGRA byte order.
            D3DPERF_BeginEvent(color.ToBgra(), eventName);
        }

        public static void EndEvent()
        {
            D3DPERF_EndEvent();
        }
    }
}
