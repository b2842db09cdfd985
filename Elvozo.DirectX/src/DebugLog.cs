/*
 * Forwards text to debug output; the define keeps these calls in release builds.
 */
#define DEBUG

using System.Diagnostics;

internal class DebugLog
{
    public static void Log(string text)
    {
        Debug.Write(text);
    }

    public static void LogLine(string text)
    {
        Debug.WriteLine(text);
    }
}
