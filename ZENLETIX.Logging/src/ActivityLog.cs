/*
 * Static logging front end over NLog, with an obsolete instance surface kept alongside. Every
 * severity method funnels into LogEvent, which stores the sender's text as a "sender" event
 * property and writes through the current class logger unless Disabled is set. SetUp registers the
 * custom memory target type so configuration naming it can resolve it. LogFilePath and Items look
 * up async-wrapped targets by name in the active configuration, so those targets must exist with
 * the expected inner types.
 */
using System;
using System.Collections.ObjectModel;
using NLog;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace ZENLETIX.Logging
{
    public class ActivityLog: ILogger
    {
        static ActivityLog _instance;

        public ActivityLog()
        {
           
        }

        [Obsolete("Use static logging methods instead.")]
        public static ActivityLog Instance => _instance ?? (_instance = new ActivityLog());

        public string LogFilePath
        {
            get
            {
                // Requires an AsyncTargetWrapper named "spikemarkFileTarget" whose wrapped target
                // is a FileTarget; otherwise the cast or lookup fails.
                var filename = ((FileTarget)LogManager.Configuration.FindTargetByName<AsyncTargetWrapper>("spikemarkFileTarget").WrappedTarget).FileName;
                // FileName is a layout, so rendering it with the current time resolves any
                // time-based parts of the path.
                var path = filename.Render(new LogEventInfo {TimeStamp = DateTime.Now});
                LogInfo(this, "Loading files at: " + path);

                return path;
            }
          
        }

        /// <summary>
        /// Only LogEvent checks this, so both LogException overloads still write while disabled.
        /// </summary>
        public static bool Disabled = false;

        public static void SetUp()
        {
            LogManager.Setup()
                .SetupExtensions(s =>
                    s.RegisterTarget<ObservableMemoryTarget>("ObservableMemoryTarget"));
               

        }

       

        [Obsolete("Use one of the new dedicated log methods")]
        public void AddLogItem(LogItem fault)
        {
            // Critical maps to Fatal, and any unlisted severity falls back to Info.
            switch (fault.Severity)
            {
                case LogItem.TraceEventType.Critical:
                    LogFatal(fault.Subject,fault.Message);
                    break;
                case LogItem.TraceEventType.Error:
                    LogError(fault.Subject, fault.Message);
                    break;
                case LogItem.TraceEventType.Warning:
                    LogWarn(fault.Subject,fault.Message);
                    break;
                case LogItem.TraceEventType.Information:
                    LogInfo(fault.Subject,fault.Message);
                    break;
                case LogItem.TraceEventType.Debug:
                    LogDebug(fault.Subject,fault.Message);
                    break;
                default:
                    LogInfo(fault.Subject, fault.Message);
                    break;
            }
        }

        

        public static void LogException(Exception ex)
        {
            // The logger is named after the exception's Source.
            LogManager.GetLogger(ex.Source).Error(ex, "Exception found");
        }

        public static void LogException(Exception ex,string msg)
        {

            // msg fills the {sender} placeholder in the message template.
            LogManager.GetCurrentClassLogger().Error(ex, "Exception found {sender}",msg); 
        }

        public static void LogInfo(object sender,string msg)
        {
            LogEvent(sender,msg, LogLevel.Info);
        }

        public static void LogDebug(object sender,string msg)
        {
            LogEvent(sender,msg, LogLevel.Debug);
        }

        public static void LogTrace(object sender,string msg)
        {
            LogEvent(sender,msg, LogLevel.Trace);
        }

        public static void LogError(object sender,string msg)
        {
           LogEvent(sender,msg, LogLevel.Error);
        }

        public static void LogWarn(object sender,string msg)
        {
            LogEvent(sender,msg, LogLevel.Warn);
        }

        public static void LogFatal(object sender,string msg)
        {
            LogEvent(sender,msg,LogLevel.Fatal);
        }

        private static void LogEvent(object sender, string msg, LogLevel level)
        {
            var info = new LogEventInfo(level, "", msg);
            // ToString runs before the Disabled check, so a null sender throws even when logging
            // is disabled.
            info.Properties["sender"] = sender.ToString();
            if (Disabled)
                return;
            LogManager.GetCurrentClassLogger().Log(info);
        }

        public static void Flush()
        {
            // Pushes out events still buffered by async wrappers.
            LogManager.Flush();
        }

        public static void Shutdown()
        {
            LogManager.Shutdown();
        }

        public static ObservableCollection<LogItem> Items()
        {
            // Same lookup pattern as LogFilePath, but the wrapped target must be an
            // ObservableMemoryTarget.
            return ((ObservableMemoryTarget)LogManager.Configuration.FindTargetByName<AsyncTargetWrapper>("spikemarkObservableMemoryTarget").WrappedTarget).Logs;
        }
    }
}
