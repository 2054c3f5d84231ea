/*
 * Declares the structures so that the marshaller copies each field in declaration order, with
 * strings as fixed ANSI character arrays and WWNs as 8-byte arrays. TpdHostInfoHelper walks them
 * in turn: adapter attributes give the port count, port attributes give each port's WWN and
 * discovered-port count, and FCP mapping entries are only logged.
 */
using System;
using System.Runtime.InteropServices;

namespace TpdHostInfo
{
    // The SNIA HBA API structures that HbaApiHelper exchanges with hbaapi.dll, laid out as hbaapi.h
    // lays them out.

    /// <summary>
    /// The C library's struct tm, as the build date of HBA_LIBRARYATTRIBUTES.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct tm
    {
        public int tm_sec, tm_min, tm_hour, tm_mday, tm_mon, tm_year, tm_wday, tm_yday, tm_isdst;
        /// <summary>
        /// IntPtr is pointer-sized, so tm, and HBA_LIBRARYATTRIBUTES around it, is 8 bytes longer
        /// in a 64-bit process than in a 32-bit one.
        /// </summary>
        public IntPtr tm_gmtoff, tm_zone;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HBA_LIBRARYATTRIBUTES
    {
        public byte final;
        /// <summary>
        /// ByValTStr reserves exactly SizeConst bytes in place; a longer native string comes back
        /// cut at SizeConst - 1 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string LibPath, VName, VVersion;
        public tm build_date;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HBA_ADAPTERATTRIBUTES
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Manufacturer, SerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Model, ModelDescription;
        /// <summary>
        /// Eight bytes, which Hex prints as 16 hex digits with no separators.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] NodeWWN;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string NodeSymbolicName, HardwareVersion, DriverVersion, OptionROMVersion, FirmwareVersion;
        /// <summary>
        /// NumberOfPorts bounds the port loop in CollectFcPorts, which asks for port attributes
        /// from 0 up to NumberOfPorts - 1.
        /// </summary>
        public uint VendorSpecificID, NumberOfPorts;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DriverName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HBA_PORTATTRIBUTES
    {
        /// <summary>
        /// PortWWN becomes the value of each FC_WWN_a_p token; it also identifies the port when its
        /// FCP target mapping is requested.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] NodeWWN, PortWWN;
        public uint PortFcId, PortType, PortState, PortSupportedClassofService;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] PortSupportedFc4Types, PortActiveFc4Types;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string PortSymbolicName, OSDeviceName;
        public uint PortSupportedSpeed, PortSpeed, PortMaxFrameSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] FabricName;
        /// <summary>
        /// Bounds the discovered-port loop, which runs only with DumpHbaApi.
        /// </summary>
        public uint NumberofDiscoveredPorts;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HBA_SCSIID
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string OSDeviceName;
        public uint ScsiBusNumber, ScsiTargetNumber, ScsiOSLun;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HBA_FCPID
    {
        public uint FcId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] NodeWWN, PortWWN;
        /// <summary>
        /// Sequential layout aligns this ulong to 8 bytes: 4 bytes of FcId plus 16 bytes of WWNs
        /// end at offset 20, so FcpLun starts at 24.
        /// </summary>
        public ulong FcpLun;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HBA_LUID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class HBA_FCPSCSIENTRYV2
    {
        public HBA_SCSIID ScsiId;
        public HBA_FCPID FcpId;
        public HBA_LUID LUID;
    }

    /// <summary>
    /// The header of a target mapping with its first entry; the others follow it in memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class HBA_FCPTARGETMAPPINGV2
    {
        public uint NumberOfEntries;
        public HBA_FCPSCSIENTRYV2 Entry;
    }
}
