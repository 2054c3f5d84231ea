using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TpdHostInfo
{
    /// <summary>
    /// Collects the host information as tokens (key: the token's name; value: its line NAME=value)
    /// and exchanges it with the InServs through their enclosure devices.
    /// </summary>
    public class TpdHostInfoHelper
    {
        // The device scan's ranges of port, bus, target and lun.
        public const int NumberOfPorts = 4;
        public const int NumberOfBuses = 2;
        public const int NumberOfTargets = 8;
        public const int NumberOfLuns = 8;
        private const byte EnclosureDeviceType = 0x0D;
        private const byte HostInfoPage = 0x80;

        public DebugFlag HostInfoDebugFlag = DebugFlag.NoDebugFlag;
        public int NumberOfEnclosureDevices = 0;
        public int isFirstTime = 1;
        public int iSendInqCnt = 0;

        private readonly DeviceIoControlHelper scsi = new DeviceIoControlHelper();
        private Dictionary<string, string> cache;
        // Each InServ found by the last scan, with the path and address of its first enclosure.
        private readonly Dictionary<string, KeyValuePair<string, byte[]>> inservs = new Dictionary<string, KeyValuePair<string, byte[]>>();

        [DllImport("iscsidsc.dll", CharSet = CharSet.Ansi)]
        private static extern uint GetIScsiInitiatorNodeName(StringBuilder initiatorNodeName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool GetDiskFreeSpace(string rootPathName, out uint sectorsPerCluster, out uint bytesPerSector, out uint numberOfFreeClusters, out uint totalNumberOfClusters);

        /// <summary>
        /// With useCache, the last result while it is held and INQUIRYs have been sent since;
        /// otherwise the host information collected afresh.
        /// </summary>
        public Dictionary<string, string> GetHostInfo(bool useCache)
        {
            if (useCache && cache != null && iSendInqCnt > 0) return cache;
            var info = new Dictionary<string, string>();
            Add(info, "HOSTNAME", Environment.MachineName);
            Add(info, "OS", Environment.OSVersion.ToString());
            var iscsiName = new StringBuilder(224);
            if (HostInfoDebugFlag != DebugFlag.FcOnly && GetIScsiInitiatorNodeName(iscsiName) == 0)
                Add(info, "ISCSI_NAME", iscsiName.ToString());
            if (HostInfoDebugFlag != DebugFlag.IscsiOnly) CollectFcPorts(info);
            ScanDevices(info);
            CollectMountPoints(info);
            cache = info;
            return info;
        }

        public void EmptyCache()
        {
            cache = null;
        }

        /// <summary>
        /// Sends to every InServ; false when any send fails.
        /// </summary>
        public bool SendHostInfo(Dictionary<string, string> info)
        {
            bool sent = true;
            foreach (string inserv in inservs.Keys)
                sent &= SendHostInfo(inserv, info);
            return sent;
        }

        /// <summary>
        /// SEND DIAGNOSTIC with the host information page: page code, reserved byte, 2-byte length
        /// and the tokens' lines joined with "\n".
        /// </summary>
        public bool SendHostInfo(string inserv, Dictionary<string, string> info)
        {
            KeyValuePair<string, byte[]> enclosure;
            if (!inservs.TryGetValue(inserv, out enclosure)) return false;
            byte[] text = Encoding.ASCII.GetBytes(string.Join("\n", info.Values));
            byte[] page = new byte[4 + text.Length];
            page[0] = HostInfoPage;
            page[2] = (byte)(text.Length >> 8);
            page[3] = (byte)text.Length;
            text.CopyTo(page, 4);
            byte[] cdb = { 0x1D, 0x10, 0, (byte)(page.Length >> 8), (byte)page.Length, 0 };
            bool sent = scsi.ScsiPassThrough(enclosure.Key, enclosure.Value, cdb, DeviceIoControlHelper.SCSI_IOCTL_DATA_OUT, ref page);
            Log.Write(sent ? TraceLevel.Info : TraceLevel.Minimal, (sent ? "Sent" : "Could not send") + " host info to InServ " + inserv);
            return sent;
        }

        /// <summary>
        /// RECEIVE DIAGNOSTIC RESULTS of the host information page from each InServ, parsed back
        /// into tokens; empty where the InServ holds nothing.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> ReceiveHostInfo()
        {
            var received = new Dictionary<string, Dictionary<string, string>>();
            foreach (var inserv in inservs)
            {
                byte[] page = new byte[0xFFFF];
                byte[] cdb = { 0x1C, 0x01, HostInfoPage, 0xFF, 0xFF, 0 };
                if (!scsi.ScsiPassThrough(inserv.Value.Key, inserv.Value.Value, cdb, DeviceIoControlHelper.SCSI_IOCTL_DATA_IN, ref page) || page.Length < 4)
                {
                    Log.Write(TraceLevel.Minimal, "Could not receive host info from InServ " + inserv.Key);
                    continue;
                }
                var info = new Dictionary<string, string>();
                string text = Encoding.ASCII.GetString(page, 4, Math.Min(page.Length - 4, page[2] << 8 | page[3]));
                foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    info[line.Split('=')[0]] = line;
                received[inserv.Key] = info;
            }
            return received;
        }

        private static void Add(Dictionary<string, string> info, string name, string value)
        {
            info[name] = name + "=" + value;
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// INQUIRY over the scan's ranges: ZENTETRA disks become LUN tokens, and ZENTETRA enclosures
        /// name the InServs, whose name is bytes 36-55 of the INQUIRY data.
        /// </summary>
        private void ScanDevices(Dictionary<string, string> info)
        {
            NumberOfEnclosureDevices = 0;
            inservs.Clear();
            for (int port = 0; port < NumberOfPorts; port++)
                for (int bus = 0; bus < NumberOfBuses; bus++)
                    for (int target = 0; target < NumberOfTargets; target++)
                        for (int lun = 0; lun < NumberOfLuns; lun++)
                        {
                            string path = @"\\.\ScsiPort" + port + ":";
                            byte[] address = { (byte)bus, (byte)target, (byte)lun };
                            byte[] inquiry;
                            iSendInqCnt++;
                            if (!scsi.DoScsiInquiry(path, out inquiry, address) || inquiry.Length < 56 || Encoding.ASCII.GetString(inquiry, 8, 8) != "ZENTETRA")
                                continue;
                            string inserv = Encoding.ASCII.GetString(inquiry, 36, 20).Trim();
                            if ((inquiry[0] & 0x1F) == EnclosureDeviceType)
                            {
                                NumberOfEnclosureDevices++;
                                if (!inservs.ContainsKey(inserv)) inservs[inserv] = new KeyValuePair<string, byte[]>(path, address);
                            }
                            else if ((inquiry[0] & 0x1F) == 0)
                                Add(info, "LUN_" + port + ":" + bus + ":" + target + ":" + lun, inserv);
                        }
        }

        /// <summary>
        /// A WWN token for each HBA port. With DumpHbaApi the adapters' attributes, discovered ports
        /// and FCP target mappings go to the log. No HBA library or adapter means no FC tokens.
        /// </summary>
        private void CollectFcPorts(Dictionary<string, string> info)
        {
            HbaApiHelper hba;
            try
            {
                hba = new HbaApiHelper();
            }
            catch (Exception e)
            {
                Log.Write(TraceLevel.Detail, "No FC HBA information: " + e.Message);
                return;
            }
            hba.bDebug = HostInfoDebugFlag == DebugFlag.DumpHbaApi;
            try
            {
                for (int a = 0; a < hba.GetNumberOfAdapters(); a++)
                {
                    int handle = hba.OpenAdapter(hba.GetAdapterName(a));
                    HBA_ADAPTERATTRIBUTES adapter = hba.GetAdapterAttributes(handle);
                    if (hba.bDebug)
                        Log.Write(TraceLevel.Verbose, "Adapter " + a + ": " + adapter.Manufacturer + " " + adapter.Model + " serial " + adapter.SerialNumber + " node WWN " + Hex(adapter.NodeWWN) + " ports " + adapter.NumberOfPorts);
                    for (int p = 0; p < adapter.NumberOfPorts; p++)
                    {
                        HBA_PORTATTRIBUTES port = hba.GetAdapterPortAttributes(handle, p);
                        Add(info, "FC_WWN_" + a + "_" + p, Hex(port.PortWWN));
                        if (!hba.bDebug) continue;
                        for (int d = 0; d < port.NumberofDiscoveredPorts; d++)
                        {
                            HBA_PORTATTRIBUTES discovered = hba.GetDiscoveredPortAttributes(handle, p, d);
                            Log.Write(TraceLevel.Verbose, "Port " + a + "_" + p + " discovered port " + d + ": node WWN " + Hex(discovered.NodeWWN) + " port WWN " + Hex(discovered.PortWWN));
                        }
                        foreach (HBA_FCPSCSIENTRYV2 e in hba.GetFcpTargetMappingV2(handle, port.PortWWN))
                            Log.Write(TraceLevel.Verbose, "Port " + a + "_" + p + " FCP mapping: " + e.ScsiId.OSDeviceName + " " + e.ScsiId.ScsiBusNumber + ":" + e.ScsiId.ScsiTargetNumber + ":" + e.ScsiId.ScsiOSLun + " target port WWN " + Hex(e.FcpId.PortWWN) + " FCP lun " + e.FcpId.FcpLun);
                    }
                }
            }
            catch (Exception e)
            {
                Util.PrintException(e);
            }
            finally
            {
                hba.Free();
            }
        }

        /// <summary>
        /// Each ready fixed drive: block size, name and consumed capacity.
        /// </summary>
        private void CollectMountPoints(Dictionary<string, string> info)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                uint sectorsPerCluster, bytesPerSector, freeClusters, totalClusters;
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady || !GetDiskFreeSpace(drive.Name, out sectorsPerCluster, out bytesPerSector, out freeClusters, out totalClusters))
                    continue;
                var mountPoint = new TpdHostMountPointInfo((sectorsPerCluster * bytesPerSector).ToString(), drive.Name, (drive.TotalSize - drive.TotalFreeSpace).ToString());
                Add(info, "MSS_" + mountPoint.Name, mountPoint.Blocksize + "," + mountPoint.Name + "," + mountPoint.ConsumedCapacity);
            }
        }
    }
}
