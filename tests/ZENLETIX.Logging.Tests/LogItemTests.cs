using System.IO;
using Xunit;
using ZENLETIX.Logging;

namespace ZENLETIX.Logging.Tests
{
    public class LogItemTests
    {
        [Theory]
        [InlineData("INFO", LogItem.TraceEventType.Information)]
        [InlineData("Information", LogItem.TraceEventType.Information)]
        [InlineData("ERROR", LogItem.TraceEventType.Error)]
        [InlineData("Error", LogItem.TraceEventType.Error)]
        [InlineData("WARN", LogItem.TraceEventType.Warning)]
        [InlineData("Warning", LogItem.TraceEventType.Warning)]
        [InlineData("FATAL", LogItem.TraceEventType.Critical)]
        [InlineData("Critical", LogItem.TraceEventType.Critical)]
        [InlineData(" WARN ", LogItem.TraceEventType.Warning)]
        [InlineData("Verbose", LogItem.TraceEventType.Debug)]
        public void ParsesEachSeveritySpelling(string severity, LogItem.TraceEventType expected)
        {
            var item = new LogItem("Motor 1;moved;" + severity + ";2026-01-02 03:04:05");

            Assert.Equal("Motor 1", item.Subject);
            Assert.Equal("moved", item.Message);
            Assert.Equal(expected, item.Severity);
            Assert.Equal(new System.DateTime(2026, 1, 2, 3, 4, 5), item.TimeStamp);
            Assert.Equal(0, item.ID);
        }

        [Fact]
        public void EmptySubjectBecomesNothing()
        {
            Assert.Equal("Nothing", new LogItem(";m;INFO;2026-01-02").Subject);
            Assert.Equal("Nothing", new LogItem((string)null, "m", LogItem.TraceEventType.Error).Subject);
        }

        [Theory]
        [InlineData("a;b;INFO")]
        public void WrongFieldCountIsRejected(string text)
        {
            Assert.Throws<InvalidDataException>(() => new LogItem(text));
        }

        [Fact]
        public void SemicolonInMessageIsKept()
        {
            var item = new LogItem("a;b;c;INFO;2026-01-02");

            Assert.Equal(("a", "b;c", LogItem.TraceEventType.Information), (item.Subject, item.Message, item.Severity));
        }
    }
}
