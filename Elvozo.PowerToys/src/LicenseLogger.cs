/*
 * Calls to these logging methods are removed at build time unless LICENSE_LOGGING is defined, and
 * the methods have empty bodies either way.
 */
using System;
using System.Diagnostics;

internal static class LicenseLogger
{
    /// <summary>
    /// When LICENSE_LOGGING is undefined the whole call is omitted, so its argument expressions are
    /// not evaluated either.
    /// </summary>
    [Conditional("LICENSE_LOGGING")]
    public static void LogMessage(string location)
    {
    }

    [Conditional("LICENSE_LOGGING")]
    public static void LogSeparator()
    {
    }

    [Conditional("LICENSE_LOGGING")]
    public static void LogException(string location, Exception ex)
    {
    }
}
