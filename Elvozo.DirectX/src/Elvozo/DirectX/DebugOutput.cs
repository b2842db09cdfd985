namespace Elvozo.DirectX
{
    /// <summary>
    /// Writes diagnostic text to the debugger output (through DebugLog).
    /// </summary>
    internal static class DebugOutput
    {
        public static void WriteLine(string message)
        {
            DebugLog.LogLine(message);
        }
    }
}
