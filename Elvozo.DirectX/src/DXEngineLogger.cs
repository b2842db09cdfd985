using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Elvozo.DirectX;
using SharpDX.DXGI;

/// <summary>
/// DXEngineLogger is a static class that writes log messages for DXEngine.
/// <para>
///   Messages with a log level lower than DXDiagnostics.LogLevel are not written.
///   When DXDiagnostics.LogFileName is set, the messages are appended to that file (when it is set to "desktop", the DXEngine.log file on the desktop is used;
///   a relative file name is combined with the application's base directory).
///   When DXDiagnostics.IsWritingLogToOutput is true, the messages are also written to the debugger output.
///   When DXDiagnostics.LogAction is set, it is called for each written message.
/// </para>
/// <para>
///   The TraceMessage, DebugMessage and VerboseMessage methods do not write any log; calls to them are compiled only when the LOGGING symbol is defined.
/// </para>
/// </summary>
internal static class DXEngineLogger
{
    /// <summary>
    /// Set once the log session header has been attempted, so the header and path resolution run
    /// only on the first file write; read and written only under _lockObject.
    /// </summary>
    private static bool _isFileInitialized;

    /// <summary>
    /// Serializes file appends and the one-time path resolution so that two threads cannot both
    /// write the session header or interleave lines.
    /// </summary>
    private static object _lockObject = new object();

    /// <summary>
    /// Logs warning message.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">plain message</param>   
    public static void Warn(object sender, string message)
    {
        // The event source id is always passed as 0; no overload writes it to the log.
        WriteLog(DXDiagnostics.LogLevels.Warn, sender, 0, message, null);
    }


    /// <summary>
    /// Logs warning message. Message can contain format characters ({0}, {1}, ...).
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="format">Format with {0} like placeholders (like in string.Format).</param>
    /// <param name="args">Fomatting parameters.</param>
    public static void WarnFormat(object sender, string format, params object[] args)
    {
        WriteLog(DXDiagnostics.LogLevels.Warn, sender, 0, format, args);
    }


    /// <summary>
    /// This method is similar to the Warn method, but accepts "eventSourceID" number.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="message">plain message</param>
    public static void WarnWithId(object sender, long eventSourceID, string message)
    {
        // eventSourceID is accepted but dropped here, so this writes exactly the same line as
        // Warn.
        WriteLog(DXDiagnostics.LogLevels.Warn, sender, 0, message, null);
    }

    /// <summary>
    /// This method is similar to the WarnFormat method, but accepts "eventSourceID" number.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="format">Format with {0} like placeholders (like in string.Format).</param>
    /// <param name="args">Fomatting parameters.</param>
    public static void WarnFormatWithId(object sender, long eventSourceID, string format, params object[] args)
    {
        WriteLog(DXDiagnostics.LogLevels.Warn, sender, 0, format, args);
    }


    /// <summary>
    /// Log error message.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">plain text</param>
    public static void Error(object sender, string message)
    {
        WriteLog(DXDiagnostics.LogLevels.Error, sender, 0, message, null);
    }

    /// <summary>
    /// Log error message. Message can contain format characters ({0}, {1}, ...).
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="format">Format with {0} like placeholders (like in string.Format).</param>
    /// <param name="args">Fomatting parameters.</param>
    public static void ErrorFormat(object sender, string format, params object[] args)
    {
        WriteLog(DXDiagnostics.LogLevels.Error, sender, 0, format, args);
    }

    /// <summary>
    /// Log error message.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="message">plain text</param>
    public static void ErrorWithId(object sender, long eventSourceID, string message)
    {
        WriteLog(DXDiagnostics.LogLevels.Error, sender, 0, message, null);
    }

    /// <summary>
    /// Log error message. Message can contain format characters ({0}, {1}, ...).
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="format">Format with {0} like placeholders (like in string.Format).</param>
    /// <param name="args">Fomatting parameters.</param>
    public static void ErrorFormatWithId(object sender, long eventSourceID, string format, params object[] args)
    {
        WriteLog(DXDiagnostics.LogLevels.Error, sender, 0, format, args);
    }


    /// <summary>
    /// Log error message with exception.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">plain text</param>
    /// <param name="ex">exception</param>
    public static void ErrorException(object sender, string message, Exception ex)
    {
        WriteLogWithExcetion(DXDiagnostics.LogLevels.Error, sender, 0, message, ex);
    }

    /// <summary>
    /// Log error message with exception.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="message">plain text</param>
    /// <param name="ex">exception</param>
    public static void ErrorExceptionWithId(object sender, long eventSourceID, string message, Exception ex)
    {
        WriteLogWithExcetion(DXDiagnostics.LogLevels.Error, sender, 0, message, ex);
    }


    /// <summary>
    /// Log fatal error message.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">plain text</param>
    public static void Fatal(object sender, string message)
    {
        WriteLog(DXDiagnostics.LogLevels.Fatal, sender, 0, message, null);
    }

    /// <summary>
    /// Log fatal error message. Message can contain format characters ({0}, {1}, ...).
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="format">Format with {0} like placeholders (like in string.Format).</param>
    /// <param name="args">Fomatting parameters.</param>
    public static void FatalFormat(object sender, string format, params object[] args)
    {
        WriteLog(DXDiagnostics.LogLevels.Fatal, sender, 0, format, args);
    }


    /// <summary>
    /// Log fatal error message.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="message">plain text</param>
    public static void FatalWithId(object sender, long eventSourceID, string message)
    {
        WriteLog(DXDiagnostics.LogLevels.Fatal, sender, 0, message, null);
    }

    /// <summary>
    /// Log fatal error message. Message can contain format characters ({0}, {1}, ...).
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="format">Format with {0} like placeholders (like in string.Format).</param>
    /// <param name="args">Fomatting parameters.</param>
    public static void FatalFormatWithId(object sender, long eventSourceID, string format, params object[] args)
    {
        WriteLog(DXDiagnostics.LogLevels.Fatal, sender, 0, format, args);
    }


    /// <summary>
    /// Log fatal error with an exception.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="ex">Exception</param>
    public static void FatalException(object sender, Exception ex)
    {
        // ex must not be null: its Message is read here before anything else, so a null exception
        // throws a NullReferenceException in the caller.
        WriteLogWithExcetion(DXDiagnostics.LogLevels.Fatal, sender, 0, ex.Message, ex);
    }

    /// <summary>
    /// Log fatal error with an exception.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="ex">Exception</param>
    public static void FatalExceptionWithId(object sender, long eventSourceID, Exception ex)
    {
        WriteLogWithExcetion(DXDiagnostics.LogLevels.Fatal, sender, 0, ex.Message, ex);
    }


    /// <summary>
    /// Log fatal error with an exception.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">Additional message</param>
    /// <param name="ex">Exception</param>
    public static void FatalMessageException(object sender, string message, Exception ex)
    {
        WriteLogWithExcetion(DXDiagnostics.LogLevels.Fatal, sender, 0, message, ex);
    }

    /// <summary>
    /// Log fatal error with an exception.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type (it is not written to the log).</param>
    /// <param name="message">Additional message</param>
    /// <param name="ex">Exception</param>
    public static void FatalExceptionWithIdAndMessage(object sender, long eventSourceID, string message, Exception ex)
    {
        WriteLogWithExcetion(DXDiagnostics.LogLevels.Fatal, sender, 0, message, ex);
    }


    /// <summary>
    /// Builds one multi-line message from the text, the exception and each inner exception, then
    /// sends it through WriteLog as a plain message with no args. Passing null args keeps braces in
    /// stack traces from being read as format items. ex must not be null.
    /// </summary>
    private static void WriteLogWithExcetion(DXDiagnostics.LogLevels logLevel, object sender, long eventSourceID, string message, Exception ex)
    {
        var strBuilder = new StringBuilder();

        string indent = "    ";

        strBuilder.Append(indent).Append(message).AppendLine();

        // Every line is prefixed with the current indent so that nested exceptions can be told
        // apart in the file. For example, the outer exception uses 4 spaces, the first inner one 6
        // and the second 8.
        strBuilder.Append(indent).Append(ex.Message).AppendLine();
        strBuilder.Append(indent).Append(ex.GetType().Name).AppendLine();

        if (ex.StackTrace != null)
        {
            // Stack trace lines are split by "\r\n", so each following frame gets the same indent
            // as the first one.
            string stackTrace = ex.StackTrace.Replace("\r\n", "\r\n" + indent); // increase indent of StackTrace as well
            strBuilder.Append(indent).Append(stackTrace).AppendLine();
        }

        // Walks the whole InnerException chain. AggregateException members beyond its
        // InnerException are not listed.
        while (ex.InnerException != null)
        {
            ex = ex.InnerException;

            indent = indent + "  "; // increase indent

            strBuilder.Append(indent).Append("Inner exception:").AppendLine();

            strBuilder.Append(indent).Append(ex.Message).AppendLine();
            strBuilder.Append(indent).Append(ex.GetType().Name).AppendLine();

            if (ex.StackTrace != null)
            {
                // The indent is added once here and again by Append(indent) below, so the first
                // frame of an inner trace has double indent while the later frames have single
                // indent.
                string stackTrace = indent + ex.StackTrace.Replace("\r\n", "\r\n" + indent); // increase indent of StackTrace as well
                strBuilder.Append(indent).Append(stackTrace).AppendLine();
            }
        }


        // The already-built text goes in with null args, so it is not passed through
        // string.Format.
        WriteLog(logLevel, sender, 0, strBuilder.ToString(), null);
    }


    private static void WriteLog(DXDiagnostics.LogLevels logLevel, object sender, long eventSourceID, string message, object[] args)
    {
        // Levels below the configured DXDiagnostics.LogLevel return before any formatting, so
        // filtered calls cost only this comparison.
        if (logLevel < DXDiagnostics.LogLevel)
            return; // do not log

        // The time is taken before the lock is entered, so the stamp is the time of the call, not
        // the time of the write.
        var now = DateTime.Now;




        string newMessage;
        if (args != null)
        {
            // A malformed format string or an arg count mismatch must not throw out of a logging
            // call; the raw unformatted text is logged instead.
            try
            {
                newMessage = string.Format(CultureInfo.InvariantCulture, message, args);
            }
            catch
            {
                newMessage = message;
            }
        }
        else
        {
            newMessage = message;
        }

        // The level name prefix is applied to every output: file, debugger and LogAction.
        newMessage = string.Format("DXEngine {0}: {1}", logLevel, newMessage);

        // The name is read into a local once; the lines below may rewrite
        // DXDiagnostics.LogFileName with the resolved path so that later calls use it directly.
        var logFileName = DXDiagnostics.LogFileName;

        if (!string.IsNullOrEmpty(logFileName)) // write log to file
        {
            try
            {
                lock (_lockObject)
                {
                    // Path resolution and the session header happen only on the first write that
                    // reaches this point. A LogFileName changed afterwards is used as given,
                    // without resolving.
                    if (!_isFileInitialized)
                    {
                        // "desktop" is matched case-insensitively and is replaced by DXEngine.log
                        // in the user's desktop folder.
                        if (string.Compare(logFileName, "desktop", StringComparison.OrdinalIgnoreCase) == 0)  // LogFileName is set to "desktop"
                        {
                            logFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DXEngine.log");
                            DXDiagnostics.LogFileName = logFileName;
                        }
                        else
                        {
                            if (!Path.IsPathRooted(logFileName)) // is File Name is a relative file path, then get the full path to BASE directory
                            {
                                // A relative name is combined with the AppDomain base directory,
                                // not the current working directory. For example "logs\a.log"
                                // becomes BaseDirectory\logs\a.log.
                                logFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFileName);
                                DXDiagnostics.LogFileName = logFileName;
                            }
                            else
                            {
                                // if directory does not exist, we cannot log to a file
                                var logDir = Path.GetDirectoryName(logFileName);
                                // Only rooted paths have their directory checked. When the
                                // directory is missing, file logging is turned off for the rest of
                                // the process, because LogFileName is cleared.
                                if (logDir != null && !Directory.Exists(logDir))
                                {
                                    logFileName = null;
                                    DXDiagnostics.LogFileName = null;
                                }
                            }
                        }

                        if (logFileName != null)
                        {
                            // Start of log session
                            try
                            {
                                // The header is wrapped in its own try, so a failure to gather
                                // system information or to write does not stop the message line
                                // below.
                                File.AppendAllText(logFileName, "###################\r\n" + _getSystemInformation() + "-------------------\r\n");
                            }
                            catch
                            {
                            }
                        }


                        // Set even when the header write failed, so the header is attempted only
                        // once.
                        _isFileInitialized = true;
                    }

                    // Each line starts with a millisecond timestamp and ends with an explicit
                    // CRLF, and each call opens and closes the file.
                    if (logFileName != null)
                        File.AppendAllText(logFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", now, newMessage, "\r\n"));
                }
            }
            catch
            {
                // ignore error
            }
        }


        if (DXDiagnostics.IsWritingLogToOutput)
        {
            try
            {
                // Writes to the debugger output when IsWritingLogToOutput is set; any exception
                // from it is swallowed.
                DebugOutput.WriteLine(newMessage);
            }
            catch
            {
                // ignore error
            }
        }

        // The callback is called outside any try, so an exception thrown by LogAction reaches the
        // caller of Warn, Error or Fatal.
        if (DXDiagnostics.LogAction != null)
        {
            DXDiagnostics.LogAction(logLevel, newMessage);
        }
    }

    /// <summary>
    /// Builds the session header: the OS and process bitness, then one line per graphics adapter,
    /// then the loaded Elvozo and SharpDX assembly names. Each section fails silently on its own.
    /// </summary>
    private static string _getSystemInformation()
    {
        var strBuilder = new StringBuilder();

        strBuilder.AppendFormat("SystemInformation: OSVersion=\"{0}\" Is64BitOS=\"{1}\" Is64BitProcess=\"{2}\" ProcessorCount=\"{3}\"\r\n",
                                Environment.OSVersion,
                                Environment.Is64BitOperatingSystem,
                                Environment.Is64BitProcess,
                                Environment.ProcessorCount
                            );

        Adapter1[] allAdapters = null;

        try
        {
            // The adapters come back as COM objects, so the finally block below disposes every
            // one, even when formatting fails partway through.
            allAdapters = DXDevice.GetAllSystemAdapters();

            foreach (var adapter in allAdapters)
            {
                var adapterDesc = adapter.Description1;
                strBuilder.AppendFormat("Adapter: '{0}'; VendorId: {1}; DeviceId: {2}; Flags: {3}; DedicatedVideoMemory: {4:#,##0} MB\r\n",
                                        adapterDesc.Description,
                                        adapterDesc.VendorId,
                                        adapterDesc.DeviceId,
                                        adapterDesc.Flags,
                                        adapterDesc.DedicatedVideoMemory / (1024 * 1024)
                                    );
            }
        }
        catch
        {
            // do nothing
        }
        finally
        {
            if (allAdapters != null)
            {
                foreach (var adapter1 in allAdapters)
                    adapter1.Dispose();
            }
        }


        try
        {
            // The result is discarded; the lookup is only used for its side effect of loading
            // Elvozo.PowerToys when it is available, so that it shows in the assembly list below.
            Type.GetType("Elvozo.Cameras.BaseCamera, Elvozo.PowerToys", false);
        }
        catch
        {
            // do nothing
        }

        try
        {
            foreach (var loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // StartsWith here is culture-sensitive; only names beginning with Elvozo or
                // SharpDX are listed.
                if (loadedAssembly.FullName.StartsWith("Elvozo") || loadedAssembly.FullName.StartsWith("SharpDX"))
                    strBuilder.AppendLine().Append(loadedAssembly.FullName);
            }
        }
        catch
        {
            // do nothing
        }

        strBuilder.AppendLine();

        return strBuilder.ToString();
    }



    // Conditional attribute means that the calls to the following methods are compiled only when LOGGING is defined

    /// <summary>
    /// Trace message placeholder - does not write any log.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">Plain text message that can have additional format arguments (like string.Format arguments).</param>
    /// <param name="args">Fomatting parameters.</param>
    [Conditional("LOGGING")]
    public static void TraceMessage(object sender, string message, params object[] args)
    {
    }

    /// <summary>
    /// Trace message placeholder with "eventSourceID" - does not write any log.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type.</param>
    /// <param name="message">Plain text message that can have additional format arguments (like string.Format arguments).</param>
    /// <param name="args">Fomatting parameters</param>
    [Conditional("LOGGING")]
    public static void TraceMessageWithId(object sender, long eventSourceID, string message, params object[] args)
    {
    }


    /// <summary>
    /// Debug message placeholder - does not write any log.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">Plain text message that can have additional format arguments (like string.Format arguments).</param>
    /// <param name="args">Fomatting parameters.</param>
    [Conditional("LOGGING")]
    public static void DebugMessage(object sender, string message, params object[] args)
    {
    }

    /// <summary>
    /// Debug message placeholder with "eventSourceID" - does not write any log.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type.</param>
    /// <param name="message">Plain text message that can have additional format arguments (like string.Format arguments).</param>
    /// <param name="args">Fomatting parameters</param>
    [Conditional("LOGGING")]
    public static void DebugMessageWithId(object sender, long eventSourceID, string message, params object[] args)
    {
    }


    /// <summary>
    /// Verbose message placeholder - does not write any log.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="message">Plain text message that can have additional format arguments (like string.Format arguments).</param>
    /// <param name="args">Fomatting parameters</param>
    [Conditional("LOGGING")]
    public static void VerboseMessage(object sender, string message, params object[] args)
    {
    }

    /// <summary>
    /// Verbose message placeholder with "eventSourceID" - does not write any log.
    /// </summary>
    /// <param name="sender">
    /// " sender " can be a string (class name) or "typeof(classType)" or " this " pointer reference ...
    /// </param>
    /// <param name="eventSourceID">Number that identifies the event type.</param>
    /// <param name="message">Plain text message that can have additional format arguments (like string.Format arguments).</param>
    /// <param name="args">Fomatting parameters</param>
    [Conditional("LOGGING")]
    public static void VerboseMessageWithId(object sender, long eventSourceID, string message, params object[] args)
    {
    }
}
