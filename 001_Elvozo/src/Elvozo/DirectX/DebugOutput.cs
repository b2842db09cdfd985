using System.Diagnostics;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Writes diagnostic text to the debugger output (and the other trace listeners).
    /// </summary>
    internal static class DebugOutput
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
