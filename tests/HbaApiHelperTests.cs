/*
 * Drives HbaApiHelper against the HBA API library that the test host loads. It checks the version,
 * the adapter and port attributes, the discovered ports and the FCP target mappings, then the
 * exception text each wrapper produces for a bad index. The handle from OpenAdapter feeds every
 * later per-adapter call. Free runs in finally, so the library is released even when an assertion
 * fails.
 */
using System;
using System.Linq;
using TpdHostInfo;
using Xunit;

namespace TpdHostAgent.Tests
{
    public class HbaApiHelperTests
    {
        [Fact]
        public void HbaApiHelperReturnsTheStandInsDataThroughTheSniaLibrary()
        {
            var hba = new HbaApiHelper();
            try
            {
                Assert.Equal(2, hba.GetVersion());
                Assert.Equal(1, hba.GetNumberOfAdapters());
                Assert.Equal("stub-fc-0", hba.GetAdapterName(0));
                Assert.Equal("hba.c stand-in", hba.GetVendorLibraryAttributes(0).VName);
                int handle = hba.OpenAdapter("stub-fc-0");
                HBA_ADAPTERATTRIBUTES adapter = hba.GetAdapterAttributes(handle);
                Assert.Equal(new object[] { "STUBVENDOR", "SN20001", "FC2000", 2u }, new object[] { adapter.Manufacturer, adapter.SerialNumber, adapter.Model, adapter.NumberOfPorts });
                // Port index 1 is the second of the adapter's two ports, and its WWN differs from
                // port 0's only in the second byte: 21-01 here against 2100… in the list test's
                // FC_WWN_0_0.
                HBA_PORTATTRIBUTES port = hba.GetAdapterPortAttributes(handle, 1);
                Assert.Equal("21-01-00-1B-32-A1-B2-C3", BitConverter.ToString(port.PortWWN));
                Assert.Equal(new object[] { 0x010200u, "host1", 1u }, new object[] { port.PortFcId, port.OSDeviceName, port.NumberofDiscoveredPorts });
                Assert.Equal("21-01-00-02-AC-00-0F-34", BitConverter.ToString(hba.GetDiscoveredPortAttributes(handle, 1, 0).PortWWN));

                // Mappings are asked for port 0's WWN, and each row is formatted as device name,
                // bus:target:lun, then the FC address in lowercase hex without leading zeros, so
                // 0x020100 prints as 20100.
                var mappings = hba.GetFcpTargetMappingV2(handle, hba.GetAdapterPortAttributes(handle, 0).PortWWN);
                Assert.Equal(new[] { "PhysicalDrive1 0:1:1 20100", "PhysicalDrive3 0:1:2 20100" },
                    mappings.Select(m => m.ScsiId.OSDeviceName + " " + m.ScsiId.ScsiBusNumber + ":" + m.ScsiId.ScsiTargetNumber + ":" + m.ScsiId.ScsiOSLun + " " + m.FcpId.FcId.ToString("x")));
                Assert.Equal("20-01-00-02-AC-00-0F-12", BitConverter.ToString(mappings[1].FcpId.PortWWN));
                Assert.Equal(2ul, mappings[1].FcpId.FcpLun);
                // A WWN that no port of the adapter has: the library's error leaves no mapping.
                Assert.Empty(hba.GetFcpTargetMappingV2(handle, new byte[8]));

                // The library reports one adapter, so index 1 is out of range; only the prefix is
                // checked, since the error code after it is not pinned.
                Assert.StartsWith("HBA_API: GetAdapterName Failed. Index = 1 Err = ", Assert.Throws<Exception>(() => hba.GetAdapterName(1)).Message);
                // Port index 2 is one past NumberOfPorts = 2, and discovered port 1 is one past
                // NumberofDiscoveredPorts = 1; the two wrappers word their messages differently.
                Assert.Equal("Exception in HBA_API: GetAdapterPortAttributes(" + handle + ", 2). Error = 6", Assert.Throws<Exception>(() => hba.GetAdapterPortAttributes(handle, 2)).Message);
                Assert.EndsWith("Error = 6", Assert.Throws<Exception>(() => hba.GetDiscoveredPortAttributes(handle, 0, 1)).Message);
            }
            finally
            {
                hba.Free();
            }
        }
    }
}
