/*
 * Routes the WPF part's warning and error messages to DXEngineLogger. The static Log in
 * Elvozo.DirectX.Logs offers many Write, Warn and Error overloads, and all of them go through
 * WriteInternal, which picks a DXEngineLogger call from the category, the exception and whether
 * format arguments were given. The Debug and DebugWarn overloads skip WriteInternal and always
 * call DXEngineLogger.DebugMessageWithId. The Elvozo.Logger namespace adds a small named logger,
 * created by LogManager.GetLogger, that passes its Name to DXEngineLogger as the sender.
 */
using System;

namespace Elvozo.DirectX.Logs
{
    /// <summary>
    /// Category of a message written with Log.Write.
    /// </summary>
    public enum LogCategory
    {
        Warning,
        Error
    }

    /// <summary>
    /// Log writes the messages of the WPF part through the engine's logger (DXEngineLogger),
    /// so they obey DXDiagnostics.LogLevel, LogFileName, IsWritingLogToOutput and LogAction.
    /// Debug messages are compiled only when the LOGGING symbol is defined (as in DXEngineLogger).
    /// </summary>
    public static class Log
    {
        public static void Write(LogCategory category, string message)
        {
            // Overloads without an id pass 0 as the id and null as the sender; only Warn, Error,
            // Debug and DebugWarn take a sender.
            WriteInternal(category, null, 0, message, null, null);
        }

        public static void Write(LogCategory category, string message, Exception exception)
        {
            WriteInternal(category, null, 0, message, null, exception);
        }

        public static void Write(LogCategory category, string format, params object[] args)
        {
            WriteInternal(category, null, 0, format, args, null);
        }

        public static void Write(LogCategory category, long id, string message)
        {
            WriteInternal(category, null, id, message, null, null);
        }

        public static void Write(LogCategory category, long id, string message, Exception exception)
        {
            WriteInternal(category, null, id, message, null, exception);
        }

        public static void Write(LogCategory category, long id, string format, params object[] args)
        {
            WriteInternal(category, null, id, format, args, null);
        }

        public static void Warn(object sender, long id, string message)
        {
            WriteInternal(LogCategory.Warning, sender, id, message, null, null);
        }

        public static void Error(object sender, string message)
        {
            WriteInternal(LogCategory.Error, sender, 0, message, null, null);
        }

        public static void Error(object sender, long id, string message, Exception exception)
        {
            WriteInternal(LogCategory.Error, sender, id, message, null, exception);
        }

        public static void Debug(object sender, long id, string message)
        {
            DXEngineLogger.DebugMessageWithId(sender, id, message);
        }

        public static void DebugWarn(object sender, long id, string message)
        {
            DXEngineLogger.DebugMessageWithId(sender, id, message);
        }

        public static void DebugWarn(object sender, long id, string message, Exception exception)
        {
            // Only exception.Message is appended, so the stack trace and inner exceptions are
            // lost; a null exception throws here before anything is logged.
            DXEngineLogger.DebugMessageWithId(sender, id, message + ": " + exception.Message);
        }

        private static void WriteInternal(LogCategory category, object sender, long id, string format, object[] args, Exception exception)
        {
            // The exception path runs first and returns, so format arguments are never used
            // together with an exception.
            if (exception != null)
            {
                // Warnings flatten the exception into text, for example "Load failed: File not
                // found", while errors pass the exception object itself to ErrorExceptionWithId.
                if (category == LogCategory.Warning)
                    DXEngineLogger.WarnWithId(sender, id, format + ": " + exception.Message);
                else
                    DXEngineLogger.ErrorExceptionWithId(sender, id, format, exception);
                return;
            }

            // A null args means a plain-message overload was called, so the text is passed on
            // unchanged; the Format variants are used only when arguments were given.
            if (category == LogCategory.Warning)
            {
                if (args == null)
                    DXEngineLogger.WarnWithId(sender, id, format);
                else
                    DXEngineLogger.WarnFormatWithId(sender, id, format, args);
            }
            else
            {
                // Every category other than Warning ends up here, so a new LogCategory value would
                // be logged as an error.
                if (args == null)
                    DXEngineLogger.ErrorWithId(sender, id, format);
                else
                    DXEngineLogger.ErrorFormatWithId(sender, id, format, args);
            }
        }
    }
}

namespace Elvozo.Logger
{
    /// <summary>
    /// Named logger returned by LogManager.GetLogger; writes through DXEngineLogger with the name as sender.
    /// </summary>
    public class Log
    {
        public string Name { get; private set; }

        internal Log(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Messages from the named logger always go through the Format calls, with Name as the
        /// sender, even when no arguments are passed.
        /// </summary>
        public void Warn(string format, params object[] args)
        {
            DXEngineLogger.WarnFormat(Name, format, args);
        }

        public void Error(string format, params object[] args)
        {
            DXEngineLogger.ErrorFormat(Name, format, args);
        }
    }

    public static class LogManager
    {
        /// <summary>
        /// Each call returns a new instance, so two calls with the same name return separate
        /// objects that share nothing but the name.
        /// </summary>
        public static Log GetLogger(string name)
        {
            return new Log(name);
        }
    }
}
