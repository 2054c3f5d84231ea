/*
 * Runs the CLI in a fresh copied folder for each test and checks its printed output. Settings
 * written with set or settrace are read back through status, and status also shows that rejected
 * input stored nothing.
 */
using System.IO;
using Xunit;

namespace TpdHostAgent.Tests
{
    public class CliTests
    {
        [Fact]
        public void UsageForNoArgumentsTooManyAndHelp()
        {
            using (var cli = new Cli())
            {
                // An empty string runs the CLI with no arguments; "a b c d" passes four.
                foreach (string args in new[] { "", "a b c d", "help" })
                    Assert.StartsWith("Usage:", cli.Run(args));
            }
        }

        [Fact]
        public void SetStoresTheIntervalsAndLogfileCount()
        {
            using (var cli = new Cli())
            {
                // A successful set prints nothing, so the three outputs joined together are empty.
                Assert.Equal("", cli.Run("set RefreshInterval 45") + cli.Run("set PushInterval 120") + cli.Run("set LogfileCount 3"));
                string status = cli.Run("status");
                Assert.Contains("Host Explorer Service is Stopped", status);
                // Settings are listed in their enum order, ending with TraceLevel at its default
                // of 5.
                Assert.Contains("RefreshInterval = 45\nPushInterval = 120\nLogfileCount = 3\nTraceLevel = 5\n", status);
                Assert.DoesNotContain("Version", status);
            }
        }

        [Fact]
        public void SetRefusesZeroSignsAndUnknownNames()
        {
            using (var cli = new Cli())
            {
                Assert.Equal("Error: PushInterval must be greater than 0\n", cli.Run("set PushInterval 0"));
                string negative = cli.Run("set LogfileCount -1");
                Assert.StartsWith("Only interger values supported\nUsage:", negative);
                Assert.StartsWith("Usage:", cli.Run("set Foo 1"));
                // Both refused values left the defaults in place: PushInterval 0 and LogfileCount
                // 5.
                Assert.Contains("PushInterval = 0\nLogfileCount = 5\n", cli.Run("status"));
            }
        }

        [Fact]
        public void SettraceStoresOneToFiveOnly()
        {
            using (var cli = new Cli())
            {
                Assert.Equal("", cli.Run("settrace 4"));
                Assert.Equal("Error: TraceLevel must be between 1 and 5\n", cli.Run("settrace 0"));
                // A non-numeric level fails conversion before the range check.
                Assert.StartsWith("Can not convert x to integer. Error: ", cli.Run("settrace x"));
                Assert.Contains("TraceLevel = 4\n", cli.Run("status"));
            }
        }
    }
}
