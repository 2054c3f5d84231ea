/*
 * Exercises the command-line agent through Cli, which runs one command in a temporary folder and
 * returns its output. Each test can swap that folder's devices file, configuration and state path,
 * and read its log. The list tests pin the token lines the agent prints, push and rec check
 * sending to each array and reading it back, and the service tests start the background worker
 * with short intervals. They then poll with WaitFor until the arrays hold the expected tokens.
 * Lines starting MSS_ carry capacity figures that move between runs, so comparisons drop them.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TpdHostAgent.Tests
{
    public class HostInfoTests
    {
        private const string Separator = "----------------";

        /// <summary>
        /// Drops every MSS_ line so that two outputs taken at different moments compare equal;
        /// splitting and rejoining on \n keeps a trailing newline as an empty last element.
        /// </summary>
        private static string WithoutMss(string lines)
        {
            return string.Join("\n", lines.Split('\n').Where(line => !line.StartsWith("MSS_")));
        }

        [Fact]
        public void ListPrintsEveryTokenAndTheOptionsLeaveOutIscsiOrFc()
        {
            using (var cli = new Cli())
            {
                // Token order is fixed: host, OS and iSCSI name, then FC WWNs named by
                // adapter_port index, then LUN_port:bus:target:lun lines naming the array, then
                // one or more MSS_ lines of a number, text and a number.
                string list = cli.Run("list");
                Assert.Matches("^HOSTNAME=.+\nOS=.+\nISCSI_NAME=iqn\\..+\nFC_WWN_0_0=2100001B32A1B2C3\nFC_WWN_0_1=2101001B32A1B2C3\n" +
                    "LUN_0:0:1:1=ARRAY-ONE\nLUN_1:0:2:3=ARRAY-TWO\n(MSS_.+=[0-9]+,.+,[0-9]+\n)+$", list);
                Assert.Contains("MSS_/=", list);
                // iscsionly drops the FC_WWN lines and fconly drops the ISCSI_NAME line; the other
                // tokens are not checked here.
                string iscsiOnly = cli.Run("list iscsionly");
                Assert.Contains("ISCSI_NAME=", iscsiOnly);
                Assert.DoesNotContain("FC_WWN", iscsiOnly);
                string fcOnly = cli.Run("list fconly");
                Assert.Contains("FC_WWN_0_1=", fcOnly);
                Assert.DoesNotContain("ISCSI_NAME", fcOnly);
            }
        }

        [Fact]
        public void ListDumphbaapiWritesTheHbaApiDataIntoTheLog()
        {
            using (var cli = new Cli())
            {
                // dumphbaapi still prints the normal list, but it also writes adapter, port,
                // discovered-port and mapping details, with a hex dump, into the log.
                Assert.Contains("FC_WWN_0_0=", cli.Run("list dumphbaapi"));
                string log = cli.LogText;
                Assert.Contains("Adapter 0: STUBVENDOR FC2000 serial SN20001 node WWN 2000001B32A1B2C3 ports 2", log);
                Assert.Contains("Port 0_1 discovered port 0: node WWN 2FF70002AC000F34 port WWN 21010002AC000F34", log);
                Assert.Contains("Port 0_0 FCP mapping: PhysicalDrive3 0:1:2 target port WWN 20010002AC000F12 FCP lun 2", log);
                Assert.Contains("0000 ===> 02000000", log);
            }
        }

        [Fact]
        public void PushSendsToEveryInServAndRecReadsItBack()
        {
            using (var cli = new Cli())
            {
                // Before any push, each array answers with an empty block that ends with the
                // separator line.
                string empty = "Host info is empty\n" + Separator + "\n";
                Assert.Equal("HostInfo from InServ ARRAY-ONE\n" + empty + "HostInfo from InServ ARRAY-TWO\n" + empty, cli.Run("rec"));
                Assert.Equal("Host info sent to all InServs\n", cli.Run("push"));
                string list = WithoutMss(cli.Run("list"));
                // After push, rec shows the same token block once per array, so the pushed tokens
                // equal list apart from the MSS_ lines.
                string block = list + Separator + "\n";
                Assert.Equal("HostInfo from InServ ARRAY-ONE\n" + block + "HostInfo from InServ ARRAY-TWO\n" + block, WithoutMss(cli.Run("rec")));
            }
        }

        [Fact]
        public void PushAndRecReportAMissingEnclosureAndAFailedSend()
        {
            using (var cli = new Cli())
            {
                // This devices file has a row with 0 in the fifth field but none with 13, the
                // enclosure type. List still gets a LUN token, but push and rec find nothing to
                // send through and both fail with the same message.
                cli.Devices = Path.Combine(cli.Folder, "devices.txt");
                File.WriteAllText(cli.Devices, "0 0 1 1 0 ZENTETRA VV ARRAY-ONE\n");
                Assert.Contains("LUN_0:0:1:1=ARRAY-ONE", cli.Run("list"));
                foreach (string command in new[] { "push", "rec" })
                    Assert.Equal("Error: No ZENTETRA Enclosure device found in the system\n", cli.Run(command));

                // With the default devices back, pointing the state path at the agent's own
                // library file makes at least one send fail, and that is reported as a single
                // line.
                cli.Devices = null;
                cli.State = Path.Combine(cli.Folder, "TpdHostInfo.dll");
                Assert.Equal("Error: Could not send host info to one or more inservs\n", cli.Run("push"));
            }
        }

        [Fact]
        public void ServiceSendsTheHostInfoAndResendsChangedTokensButNotMssAlone()
        {
            using (var cli = new Cli())
            {
                cli.Devices = Path.Combine(cli.Folder, "devices.txt");
                File.WriteAllText(cli.Devices, "0 0 1 0 13 ZENTETRA SES ARRAY-ONE\n1 0 2 0 13 ZENTETRA SES ARRAY-TWO\n");
                // A 2-second refresh lets the service run several cycles within the test's waits.
                cli.Run("set RefreshInterval 2");
                cli.Run("start");
                // Polls until both arrays hold a HOSTNAME line, meaning the first send has reached
                // each of them.
                Cli.WaitFor(() => cli.Run("rec").Split('\n').Count(line => line.StartsWith("HOSTNAME=")) == 2);
                string held = cli.Run("rec");
                Assert.Equal(2, held.Split('\n').Count(line => line.StartsWith("HOSTNAME=")));

                // Consumed capacity changes, so the MSS token does, and the service sends nothing.
                File.WriteAllBytes(Path.Combine(cli.Folder, "filler"), new byte[64 << 20]);
                // The filler is 64 << 20 = 67,108,864 bytes, and seven seconds spans about three
                // 2-second cycles, which is enough for the service to recompute the MSS token.
                Thread.Sleep(7000);
                string mss = cli.Run("list").Split('\n').First(line => line.StartsWith("MSS_/="));
                // The new MSS_/ value is absent from what the arrays hold, yet rec is unchanged,
                // so an MSS change alone sends nothing.
                Assert.DoesNotContain(mss, held);
                Assert.Equal(held, cli.Run("rec"));

                // Adding a LUN row changes a non-MSS token, and the service sends that to both
                // arrays.
                File.AppendAllText(cli.Devices, "1 0 2 3 0 ZENTETRA VV ARRAY-TWO\n");
                Cli.WaitFor(() => cli.Run("rec").Split('\n').Count(line => line == "LUN_1:0:2:3=ARRAY-TWO") == 2);
                Assert.Equal(2, cli.Run("rec").Split('\n').Count(line => line == "LUN_1:0:2:3=ARRAY-TWO"));
            }
        }

        [Fact]
        public void ServiceSendsTwoTokensChangedAtOnceToEveryInServ()
        {
            using (var cli = new Cli())
            {
                cli.Devices = Path.Combine(cli.Folder, "devices.txt");
                string enclosures = "0 0 1 0 13 ZENTETRA SES ARRAY-ONE\n1 0 2 0 13 ZENTETRA SES ARRAY-TWO\n";
                File.WriteAllText(cli.Devices, enclosures + "0 0 1 1 0 ZENTETRA VV ARRAY-ONE\n1 0 2 3 0 ZENTETRA VV ARRAY-TWO\n");
                // The arrays are read only every 100 seconds; the cycles between compare with what
                // was sent last.
                cli.Run("set RefreshInterval 2");
                cli.Run("set PushInterval 100");
                cli.Run("start");
                Cli.WaitFor(() => cli.Run("rec").Split('\n').Count(line => line == "LUN_0:0:1:1=ARRAY-ONE") == 2);

                // Swapping the two rows' array names changes two LUN tokens in one cycle; both
                // must reach both arrays even though the next full array read is 100 seconds away.
                File.WriteAllText(cli.Devices, enclosures + "0 0 1 1 0 ZENTETRA VV ARRAY-TWO\n1 0 2 3 0 ZENTETRA VV ARRAY-ONE\n");
                Cli.WaitFor(() => cli.Run("rec").Split('\n').Count(line => line == "LUN_1:0:2:3=ARRAY-ONE") == 2);
                string rec = cli.Run("rec");
                Assert.Equal(2, rec.Split('\n').Count(line => line == "LUN_0:0:1:1=ARRAY-TWO"));
                Assert.Equal(2, rec.Split('\n').Count(line => line == "LUN_1:0:2:3=ARRAY-ONE"));
            }
        }

        [Fact]
        public void ServiceRetriesACycleThatFailsOncePerRefreshInterval()
        {
            using (var cli = new Cli())
            {
                // A host without the iSCSI initiator's library: collecting the host information throws.
                string config = Path.Combine(cli.Folder, "TpdHostInfo.dll.config");
                // Redirecting the iSCSI library mapping in the config to a library file that does
                // not exist makes the load throw DllNotFoundException.
                File.WriteAllText(config, File.ReadAllText(config).Replace("\"iscsidsc.dll\" target=\"libwinapi.so\"", "\"iscsidsc.dll\" target=\"libmissing.so\""));
                cli.Run("set RefreshInterval 2");
                cli.Run("start");
                cli.WaitForLog("Exception: System.DllNotFoundException");
                Thread.Sleep(5000);
                // Within 5 seconds after the first logged exception, roughly two more 2-second
                // cycles fail; the range 2 to 4 allows for timing while ruling out a tight retry
                // loop.
                Assert.InRange(cli.LogText.Split('\n').Count(line => line.Contains("] Exception: ")), 2, 4);
            }
        }
    }
}
