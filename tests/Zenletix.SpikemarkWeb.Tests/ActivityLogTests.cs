using System;
using System.IO;
using System.Linq;
using Xunit;
using ZENLETIX.Logging;

namespace Zenletix.SpikemarkWeb.Tests
{
    /// <summary>
    /// ActivityLog under the program's shipped NLog.config.
    /// </summary>
    [Collection("Program")]
    public class ActivityLogTests
    {
        public ActivityLogTests(StartedProgram program)
        {
        }

        private static LogItem Last()
        {
            ActivityLog.Flush();
            return ActivityLog.Items().Last();
        }

        [Theory]
        [InlineData("Info", LogItem.TraceEventType.Information)]
        [InlineData("Warn", LogItem.TraceEventType.Warning)]
        [InlineData("Error", LogItem.TraceEventType.Error)]
        [InlineData("Fatal", LogItem.TraceEventType.Critical)]
        [InlineData("Debug", LogItem.TraceEventType.Debug)]
        [InlineData("Trace", LogItem.TraceEventType.Debug)]
        public void EachLogMethodWritesAnEntry(string method, LogItem.TraceEventType severity)
        {
            string msg = "moved " + Guid.NewGuid();
            typeof(ActivityLog).GetMethod("Log" + method).Invoke(null, new object[] { "Motor 1", msg });

            LogItem item = Last();
            Assert.Equal(("Motor 1", msg, severity), (item.Subject, item.Message, item.Severity));
        }

        [Fact]
        public void DisabledWritesNothing()
        {
            string msg = "hidden " + Guid.NewGuid();
            ActivityLog.Disabled = true;
            try
            {
                ActivityLog.LogError("Motor 1", msg);
            }
            finally
            {
                ActivityLog.Disabled = false;
            }

            ActivityLog.Flush();
            Assert.DoesNotContain(ActivityLog.Items(), i => i.Message == msg);
        }

        [Theory]
        [InlineData(LogItem.TraceEventType.Critical, LogItem.TraceEventType.Critical)]
        [InlineData(LogItem.TraceEventType.Error, LogItem.TraceEventType.Error)]
        [InlineData(LogItem.TraceEventType.Warning, LogItem.TraceEventType.Warning)]
        [InlineData(LogItem.TraceEventType.Information, LogItem.TraceEventType.Information)]
        [InlineData(LogItem.TraceEventType.Debug, LogItem.TraceEventType.Debug)]
        [InlineData(LogItem.TraceEventType.Verbose, LogItem.TraceEventType.Information)]
        public void AddLogItemKeepsTheSeverity(LogItem.TraceEventType given, LogItem.TraceEventType logged)
        {
            new ActivityLog().AddLogItem(new LogItem("Pendant", "stop", given));

            Assert.Equal(("Pendant", "stop", logged), (Last().Subject, Last().Message, Last().Severity));
        }

        [Fact]
        public void LogFilePathIsTheFileTargetsPath()
        {
            string path = new ActivityLog().LogFilePath;

            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "logs", "spikemark-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"), path);
        }
    }
}
