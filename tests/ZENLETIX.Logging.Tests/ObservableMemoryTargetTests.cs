using System.Linq;
using NLog;
using NLog.Config;
using Xunit;
using ZENLETIX.Logging;

namespace ZENLETIX.Logging.Tests
{
    public class ObservableMemoryTargetTests
    {
        [Theory]
        [InlineData(0, new[] { "one", "two", "three" })]
        [InlineData(2, new[] { "two", "three" })]
        public void KeepsTheNewestEntriesUpToMaxLogsCount(int max, string[] kept)
        {
            var target = new ObservableMemoryTarget("memory")
            {
                MaxLogsCount = max,
                Layout = "${logger};${message};${level:uppercase=true};${longdate}"
            };
            var factory = new LogFactory();
            var config = new LoggingConfiguration(factory);
            config.AddRuleForAllLevels(target);
            factory.Configuration = config;
            var logger = factory.GetLogger("Motor 1");

            logger.Info("one");
            logger.Warn("two");
            logger.Error("three");

            Assert.Equal(kept, target.Logs.Select(i => i.Message));
            LogItem last = target.Logs.Last();
            Assert.Equal(("Motor 1", LogItem.TraceEventType.Error), (last.Subject, last.Severity));
        }
    }
}
