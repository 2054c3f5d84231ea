/*
 * Runs the agent's service commands through Cli: start, status, stop and refresh change the
 * service's state and report it. Each step waits on a log line, so it acts on a worker that has
 * really started or stopped. The second test seeds six dated log files and checks that
 * LogfileCount trims them once the service starts.
 */
using System.IO;
using Xunit;

namespace TpdHostAgent.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartStatusStopAndRefreshRunTheServiceUnderMonoService()
        {
            using (var cli = new Cli())
            {
                cli.Run("set RefreshInterval 45");
                Assert.Equal("Host Explorer Service started.\n", cli.Run("start"));
                Assert.StartsWith("Host Explorer Service is Running\n", cli.Run("status"));
                cli.WaitForLog("RefreshInterval = 45");
                Assert.Equal("Host Explorer Service stopped.\n", cli.Run("stop"));
                Assert.StartsWith("Host Explorer Service is Stopped\n", cli.Run("status"));
                cli.WaitForLog("Disposing Background worker");
                // refresh on a stopped service says so and then starts it.
                Assert.Equal("Host Explorer Service is not running.\nHost Explorer Service started.\n", cli.Run("refresh"));
                Assert.StartsWith("Host Explorer Service is Running\n", cli.Run("status"));
            }
        }

        [Fact]
        public void LogfileCountBoundsTheLogFilesThatTheServiceKeeps()
        {
            using (var cli = new Cli())
            {
                string log = Path.Combine(cli.Folder, "log");
                Directory.CreateDirectory(log);
                for (int day = 1; day <= 6; day++)
                    File.WriteAllText(Path.Combine(log, "TpdHostAgent_2020010" + day + ".log"), "");
                cli.Run("set LogfileCount 3");
                // Setting the count already leaves five of the six seeded files, and starting the
                // service cuts them to three.
                Assert.Equal(5, Directory.GetFiles(log).Length);
                cli.Run("start");
                cli.WaitForLog("Starting background worker thread");
                Assert.Equal(3, Directory.GetFiles(log).Length);
            }
        }
    }
}
