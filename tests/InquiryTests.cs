/*
 * Checks the inq command, which prints inquiry data one byte per line in 0x hex, for a
 * port:bus:target:lun address and for a device path. It also checks how the command fails. Bytes
 * parses that output back into an array.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace TpdHostAgent.Tests
{
    public class InquiryTests
    {
        private static byte[] Bytes(string output)
        {
            return output.Trim().Split('\n').Select(line => System.Convert.ToByte(line.Substring(2), 16)).ToArray();
        }

        [Fact]
        public void InqPrintsTheInquiryDataOfAnAddressOrADeviceName()
        {
            using (var cli = new Cli())
            {
                byte[] enclosure = Bytes(cli.Run("inq 0:0:1:0"));
                // In standard SCSI inquiry data, byte 4 is the additional length, so the total
                // length is that value plus the five header bytes.
                Assert.Equal(enclosure[4] + 5, enclosure.Length);
                Assert.Equal(0x0D, enclosure[0]);
                // Bytes 8 to 15 hold the vendor, and the array name sits in the 20 space-padded
                // bytes from 36.
                Assert.Equal("ZENTETRA", Encoding.ASCII.GetString(enclosure, 8, 8));
                Assert.Equal("ARRAY-ONE", Encoding.ASCII.GetString(enclosure, 36, 20).Trim());

                string disk = cli.Run(@"inq '\\.\PhysicalDrive2'");
                Assert.StartsWith("0x0\n0x0\n0x5\n", disk);
                Assert.Equal("ARRAY-TWO", Encoding.ASCII.GetString(Bytes(disk), 36, 20).Trim());
            }
        }

        [Fact]
        public void InqFailsWithoutADeviceAndShowsUsageForABadAddress()
        {
            using (var cli = new Cli())
            {
                // An unknown port, target or drive number gives the same one-line failure, while a
                // non-integer field or too few fields prints the usage text instead.
                Assert.Equal("Inquiry failed\n", cli.Run("inq 9:0:0:0"));
                Assert.Equal("Inquiry failed\n", cli.Run("inq 0:0:5:0"));
                Assert.Equal("Inquiry failed\n", cli.Run("inq PhysicalDrive9"));
                string bad = cli.Run("inq 1:2:x:0");
                Assert.StartsWith("port, bus, taget and lun should be integers\nUsage:", bad);
                Assert.EndsWith("'TpdHostAgent rec'\n", bad);
                string shortAddress = cli.Run("inq 1:2");
                Assert.StartsWith("Usage:", shortAddress);
                Assert.EndsWith("'TpdHostAgent rec'\n", shortAddress);
            }
        }
    }
}
