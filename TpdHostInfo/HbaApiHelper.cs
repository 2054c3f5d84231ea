/*
 * Queries host bus adapters through the native HBA API library (hbaapi.dll) using P/Invoke:
 * adapter count and names, adapter and port attributes, discovered remote ports, and FCP
 * target-to-SCSI mappings. The constructor loads the library, reads the version and asks for
 * vendor library attributes for each adapter index. Callers then open an adapter by name to get a
 * handle and pass that handle to the attribute and mapping methods, which throw on any non-zero
 * status. For a mapping, an unmanaged block with room for 8192 entries is allocated and filled by
 * the native call, then copied into a managed list and freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

namespace TpdHostInfo
{
    public class HbaApiHelper
    {

        /// <summary>
        /// Status the native calls return on success; Load, GetAdapterName and CheckError treat any
        /// other value as a failure.
        /// </summary>
        public const int HBA_STATUS_OK = 0;
        /// <summary>
        /// Character count used to pre-size most string fields before they are handed to the native
        /// calls.
        /// </summary>
        public const int AttributeStringLength = 256;

        [DllImport("hbaapi.dll")]
        private static extern int HBA_LoadLibrary();

        [DllImport("hbaapi.dll")]
        private static extern int HBA_FreeLibrary();

        [DllImport("hbaapi.dll")]
        private static extern int HBA_GetVersion();

        [DllImport("hbaapi.dll")]
        private static extern int HBA_GetNumberOfAdapters();

        /// <summary>
        /// The StringBuilder's capacity is the buffer the native call writes into, so callers must
        /// size it first; GetAdapterName uses 1024.
        /// </summary>
        [DllImport("hbaapi.dll", CharSet = CharSet.Ansi)]
        private static extern int HBA_GetAdapterName([In]uint AdapterIndex, [Out]StringBuilder AdapterName);

        /// <summary>
        /// The returned int is the handle that the attribute and mapping calls below take as
        /// HbaHandle.
        /// </summary>
        [DllImport("hbaapi.dll")]
        private static extern int HBA_OpenAdapter(string sniaAdapterName);

        [DllImport("hbaapi.dll", CharSet = CharSet.Ansi)]
        private static extern int HBA_GetWrapperLibraryAttributes(out HBA_LIBRARYATTRIBUTES Attributes);

        [DllImport("hbaapi.dll", CharSet = CharSet.Ansi)]
        private static extern int HBA_GetVendorLibraryAttributes(uint AdapterIndex, out HBA_LIBRARYATTRIBUTES Attributes);

        [DllImport("hbaapi.dll", CharSet = CharSet.Ansi)]
        private static extern int HBA_GetAdapterAttributes([In] int HbaHandle, out HBA_ADAPTERATTRIBUTES HbaAdapterAttributes);

        [DllImport("hbaapi.dll", CharSet = CharSet.Ansi)]
        private static extern int HBA_GetAdapterPortAttributes([In] int HbaHandle, [In] int PortIndex, out HBA_PORTATTRIBUTES HbaPortAttributes);

        [DllImport("hbaapi.dll", CharSet = CharSet.Ansi)]
        private static extern int HBA_GetDiscoveredPortAttributes([In] int HbaHandle, [In] int PortIndex, [In] int DiscoveredPortIndex, out HBA_PORTATTRIBUTES HbaPortAttributes);

        /// <summary>
        /// Mapping points to a caller-allocated block whose first int32 carries the entry capacity;
        /// the port WWN travels as one 64-bit value built from its 8 bytes.
        /// </summary>
        [DllImport("hbaapi.dll", CharSet = CharSet.Auto)]
        private static extern int HBA_GetFcpTargetMappingV2([In] int HbaHandle, [In] UInt64 HbaPortWWN, System.IntPtr Mapping);

        /// <summary>
        /// The constructor calls Load while this is still false, so Load's size dump only appears
        /// if Load is called again after the flag is set.
        /// </summary>
        public bool bDebug = false;

        /// <summary>
        /// Throws if the library fails to load; the version number and the vendor attributes are
        /// read here but their results are not kept.
        /// </summary>
        public HbaApiHelper()
        {
            Load();
            GetVersion();
            int num_of_adapters = GetNumberOfAdapters();
            for (int i = 0; i < num_of_adapters; ++i)
            {
                // Indexes run from 0 to count - 1; a count of zero or less skips the loop.
                GetVendorLibraryAttributes((uint)i);
            }



        }


        /// <summary>
        /// Adds a byte offset to a pointer using the process's pointer width, e.g. 0x1000 plus 0x40
        /// gives 0x1040 on both 32-bit and 64-bit.
        /// </summary>
        public static System.IntPtr IntPtrOffset(System.IntPtr src, int offset)
        {
            switch (IntPtr.Size)
            {
                case 4:
                    return new System.IntPtr(src.ToInt32() + offset);

                case 8:
                    return new System.IntPtr(src.ToInt64() + offset);

                default:
                    throw new System.NotSupportedException("Surprise! IntPtr Size is  " + IntPtr.Size + " bytes  We support only 4 or 8 bytes");
            }
        }

        /// <summary>
        /// Must run before any other native call; a non-OK status is written to both logs and then
        /// raised as an exception.
        /// </summary>
        public void Load()
        {
            LogMyTrace.Write(TraceLevel.Verbose, "HBA_LoadLibrary hbaapi.dll");
            int status = HBA_LoadLibrary();
            if (status != HBA_STATUS_OK)
            {
                LogMyTrace.Write(TraceLevel.Verbose, "HBA_LoadLibrary status = " + status);
                Log.Write(TraceLevel.Verbose, "HBA_LoadLibrary status = " + status);
                throw new Exception("HBA_API: HBA_LoadLibrary failed. err = " + status);
            }

            // Prints the marshaled sizes of the mapping structures so they can be compared with
            // the native layout.
            if (bDebug)
            {
                LogMyTrace.Write(TraceLevel.Verbose, "IntPtr size = " + IntPtr.Size);
                LogMyTrace.Write(TraceLevel.Verbose, "Marshal.SizeOf(typeof(HBA_FCPID)) = " + Marshal.SizeOf(typeof(HBA_FCPID)));
                LogMyTrace.Write(TraceLevel.Verbose, "Marshal.SizeOf(typeof(HBA_SCSIID)) = " + Marshal.SizeOf(typeof(HBA_SCSIID)));
                LogMyTrace.Write(TraceLevel.Verbose, "Marshal.SizeOf(typeof(HBA_LUID)) = " + Marshal.SizeOf(typeof(HBA_LUID)));
                LogMyTrace.Write(TraceLevel.Verbose, "Marshal.SizeOf(typeof(HBA_FCPSCSIENTRYV2)) = " + Marshal.SizeOf(typeof(HBA_FCPSCSIENTRYV2)));
                LogMyTrace.Write(TraceLevel.Verbose, "Marshal.SizeOf(typeof(HBA_FCPTARGETMAPPINGV2)) = " + Marshal.SizeOf(typeof(HBA_FCPTARGETMAPPINGV2)));
            }

        }


        /// <summary>
        /// Any exception from the native call is printed and swallowed, and the returned status is
        /// not checked.
        /// </summary>
        public void Free()
        {
            try
            {
                HBA_FreeLibrary();
            }
            catch (Exception e)
            {
                Util.PrintException(e);
            }
        }


        public int GetVersion()
        {
            return HBA_GetVersion();
        }


        public int GetNumberOfAdapters()
        {
            return HBA_GetNumberOfAdapters();
        }


        /// <summary>
        /// The index is cast to uint, so -1 reaches the native call as 4294967295; any non-OK
        /// status throws with the index and code.
        /// </summary>
        public string GetAdapterName(int index)
        {

            StringBuilder sb = new StringBuilder(1024);
            int err = HBA_GetAdapterName((uint)index, sb);
            if (err != HBA_STATUS_OK)
            {
                throw new Exception("HBA_API: GetAdapterName Failed. Index = " + index + " Err = " + err);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Returns the native handle as is, with no status check here.
        /// </summary>
        public int OpenAdapter(string name)
        {
            return HBA_OpenAdapter(name);
        }


        /// <summary>
        /// Returns the vendor library attributes for one adapter index; the wrapper library
        /// attributes are also requested, and neither call's status is checked.
        /// </summary>
        public HBA_LIBRARYATTRIBUTES GetVendorLibraryAttributes(uint AdapterIndex)
        {
            HBA_LIBRARYATTRIBUTES Attributes = new HBA_LIBRARYATTRIBUTES();
            HBA_LIBRARYATTRIBUTES WrapperAttributes = new HBA_LIBRARYATTRIBUTES();
            Attributes.LibPath = new string('X', AttributeStringLength);
            Attributes.VName = new string('Y', AttributeStringLength);
            Attributes.VVersion = new string('Z', AttributeStringLength);


            HBA_GetVendorLibraryAttributes(AdapterIndex, out Attributes);
            HBA_GetWrapperLibraryAttributes(out WrapperAttributes);


            return Attributes;
        }


        /// <summary>
        /// Expects a handle from OpenAdapter; a failing status throws through CheckError with the
        /// handle in the message.
        /// </summary>
        public HBA_ADAPTERATTRIBUTES GetAdapterAttributes(int HbaHandle)
        {
            HBA_ADAPTERATTRIBUTES AdapterAttributes = Create_HBA_ADAPTERATTRIBUTES();
            int err = HBA_GetAdapterAttributes(HbaHandle, out AdapterAttributes);
            CheckError("GetAdapterAttributes( " + HbaHandle + " )", err);
            return AdapterAttributes;
        }

        /// <summary>
        /// PortIndex picks one local port on the opened adapter.
        /// </summary>
        public HBA_PORTATTRIBUTES GetAdapterPortAttributes(int HbaHandle, int PortIndex)
        {
            HBA_PORTATTRIBUTES PortAttributes = Create_HBA_PORTATTRIBUTES();
            int err = HBA_GetAdapterPortAttributes(HbaHandle, PortIndex, out PortAttributes);
            CheckError("GetAdapterPortAttributes(" + HbaHandle + ", " + PortIndex + ")", err);
            return PortAttributes;
        }


        /// <summary>
        /// DiscoveredPortIndex picks a remote port seen from the local port PortIndex.
        /// </summary>
        public HBA_PORTATTRIBUTES GetDiscoveredPortAttributes(int HbaHandle, int PortIndex, int DiscoveredPortIndex)
        {
            HBA_PORTATTRIBUTES PortAttributes = Create_HBA_PORTATTRIBUTES();
            int err = HBA_GetDiscoveredPortAttributes(HbaHandle, PortIndex, DiscoveredPortIndex, out PortAttributes);
            CheckError("GetDiscoveredPortAttributes(" + HbaHandle + ", " + PortIndex + ", " + DiscoveredPortIndex + " )", err);
            return PortAttributes;
        }


        /// <summary>
        /// Returns the SCSI mapping entries for one local port, or an empty list if the native call
        /// fails.
        /// </summary>
        public List<HBA_FCPSCSIENTRYV2> GetFcpTargetMappingV2(int HbaHandle, byte[] HbaPortWWN)
        {

            List<HBA_FCPSCSIENTRYV2> list = null;
            // BitConverter reads the first 8 bytes in machine byte order; a shorter array makes it
            // throw before any native call.
            UInt64 aHbaPortWWN = BitConverter.ToUInt64(HbaPortWWN, 0);
            LogMyTrace.Write(TraceLevel.Verbose, "GetFcpTargetMappingV2");

            int allocatedSize;
            // Capacity is 8192 entries; allocatedSize receives the block's byte length, used by
            // the dump below.
            IntPtr map = Create_HBA_FCPTARGETMAPPINGV2_Array(8192, out allocatedSize);

            if (bDebug) LogMyTrace.Write(TraceLevel.Verbose, "Map NumEntries BEFORE HBA_GetFcpTargetMappingV2 call = " + Marshal.ReadInt32(map));
            int err = HBA_GetFcpTargetMappingV2(HbaHandle, aHbaPortWWN, map);
            LogMyTrace.Write(TraceLevel.Verbose, "Call HBA_GetFcpTargetMappingV2 return err = " + err);
            Log.Write(TraceLevel.Verbose, "Call HBA_GetFcpTargetMappingV2 return err = " + err);

            if (bDebug)
            {
                LogMyTrace.Write(TraceLevel.Verbose, "Map NumEntries AFTER HBA_GetFcpTargetMappingV2 call = " + Marshal.ReadInt32(map));
                // Each pass reads four bytes, because the three i++ plus the loop's ++i advance i
                // by 4; the line shows the decimal offset of the first byte, e.g. 0000, then the
                // four bytes in hex.
                for (int i = 0; i < allocatedSize; ++i)
                {
                    byte b1 = Marshal.ReadByte(map, i++);
                    byte b2 = Marshal.ReadByte(map, i++);
                    byte b3 = Marshal.ReadByte(map, i++);
                    byte b4 = Marshal.ReadByte(map, i);
                    Log.Write(TraceLevel.Verbose, Convert.ToString(i - 3).PadLeft(4, '0') + " ===> " + Convert.ToString(b1, 16).PadLeft(2, '0') + Convert.ToString(b2, 16).PadLeft(2, '0') + Convert.ToString(b3, 16).PadLeft(2, '0') + Convert.ToString(b4, 16).PadLeft(2, '0'));
                }
            }


            // The block is read only when the call succeeded; on an error status it may hold no
            // entries, or fewer than NumberOfEntries says, and the list stays empty.
            list = err == HBA_STATUS_OK ? IntPtr_To_HBA_FCPTARGETMAPPINGV2(map) : new List<HBA_FCPSCSIENTRYV2>();

            // PtrToStructure copied every entry into managed objects, so the returned list no
            // longer refers to this block.
            Marshal.FreeHGlobal(map);

            return list;
        }


        /// <summary>
        /// Gives every field a fixed length: 256 characters for most strings, 64 for Manufacturer
        /// and SerialNumber, and 8 bytes for NodeWWN.
        /// </summary>
        HBA_ADAPTERATTRIBUTES Create_HBA_ADAPTERATTRIBUTES()
        {

            HBA_ADAPTERATTRIBUTES a = new HBA_ADAPTERATTRIBUTES();
            a.DriverName = new string(' ', AttributeStringLength);
            a.DriverVersion = new string(' ', AttributeStringLength);
            a.FirmwareVersion = new string(' ', AttributeStringLength);
            a.HardwareVersion = new string(' ', AttributeStringLength);
            a.Manufacturer = new string(' ', 64);
            a.Model = new string(' ', AttributeStringLength);
            a.ModelDescription = new string(' ', AttributeStringLength);
            a.NodeSymbolicName = new string(' ', AttributeStringLength);
            a.NodeWWN = new byte[8];
            a.OptionROMVersion = new string(' ', AttributeStringLength);
            a.SerialNumber = new string(' ', 64);
            return a;
        }

        /// <summary>
        /// Node, port and fabric WWNs get 8 bytes, the FC-4 type fields 32 bytes, and both strings
        /// 256 characters.
        /// </summary>
        HBA_PORTATTRIBUTES Create_HBA_PORTATTRIBUTES()
        {
            HBA_PORTATTRIBUTES pa = new HBA_PORTATTRIBUTES();
            pa.NodeWWN = new byte[8];
            pa.PortWWN = new byte[8];
            pa.PortSupportedFc4Types = new byte[32];
            pa.PortActiveFc4Types = new byte[32];
            pa.PortSymbolicName = new string(' ', AttributeStringLength);
            pa.OSDeviceName = new string(' ', AttributeStringLength);
            pa.FabricName = new byte[8];

            return pa;
        }

        /// <summary>
        /// The header structure already holds the first entry, so entry k (k &gt;= 1) is read at
        /// header size + (k - 1) * entry size; e.g. with 3 entries, Entry comes from the header and
        /// two more are read after it. A count of zero or less gives an empty list.
        /// </summary>
        List<HBA_FCPSCSIENTRYV2> IntPtr_To_HBA_FCPTARGETMAPPINGV2(IntPtr mapPtr)
        {
            IntPtr ptr = mapPtr;
            int SizeOfHBA_FCPSCSIENTRYV2 = Marshal.SizeOf(typeof(HBA_FCPSCSIENTRYV2));
            HBA_FCPTARGETMAPPINGV2 target = new HBA_FCPTARGETMAPPINGV2();

            Marshal.PtrToStructure(ptr, target);
            ptr = IntPtrOffset(ptr, Marshal.SizeOf(typeof(HBA_FCPTARGETMAPPINGV2)));

            List<HBA_FCPSCSIENTRYV2> list = new List<HBA_FCPSCSIENTRYV2>();

            LogMyTrace.Write(TraceLevel.Verbose, "Num FCP Map Entries = " + target.NumberOfEntries);
            Log.Write(TraceLevel.Verbose, "Num FCP Map Entries = " + target.NumberOfEntries);

            if (target.NumberOfEntries > 0) list.Add(target.Entry);

            for (int idx = 1; idx < target.NumberOfEntries; idx++)
            { //we start at 1 because we have already copied the first entry 
                var ManagedFcEntry = new HBA_FCPSCSIENTRYV2();

                Marshal.PtrToStructure(ptr, ManagedFcEntry);

                list.Add(ManagedFcEntry);

                ptr = IntPtrOffset(ptr, SizeOfHBA_FCPSCSIENTRYV2);
            }

            return list;
        }



        /// <summary>
        /// Logs one entry's fields, with FcId and FcpLun in hex and the WWNs as dash-separated hex
        /// bytes.
        /// </summary>
        void PrintTargetMapping(HBA_FCPSCSIENTRYV2 e)
        {
            LogMyTrace.Write(TraceLevel.Verbose, "PrintTargetMapping");
            LogMyTrace.Write(TraceLevel.Verbose, "ScsiId.OSDeviceName     = " + e.ScsiId.OSDeviceName);
            LogMyTrace.Write(TraceLevel.Verbose, "ScsiId.ScsiBusNumber    = " + e.ScsiId.ScsiBusNumber);
            LogMyTrace.Write(TraceLevel.Verbose, "ScsiId.ScsiTargetNumber = " + e.ScsiId.ScsiTargetNumber);
            LogMyTrace.Write(TraceLevel.Verbose, "ScsiId.ScsiOSLun        = " + e.ScsiId.ScsiOSLun);
            LogMyTrace.Write(TraceLevel.Verbose, "e.FcpId.FcId            = " + Convert.ToString((long)e.FcpId.FcId, 16));
            LogMyTrace.Write(TraceLevel.Verbose, "FcpId.NodeWWN           = " + BitConverter.ToString(e.FcpId.NodeWWN));
            LogMyTrace.Write(TraceLevel.Verbose, "FcpId.PortWWN           = " + BitConverter.ToString(e.FcpId.PortWWN));
            LogMyTrace.Write(TraceLevel.Verbose, "FcpId.FcpLun            = " + Convert.ToString((long)e.FcpId.FcpLun, 16));
        }


        /// <summary>
        /// The header includes one entry, hence NumEntries - 1 extra entries: header size H and
        /// entry size E give H + 8191 * E bytes for 8192. The caller must release the block with
        /// Marshal.FreeHGlobal.
        /// </summary>
        IntPtr Create_HBA_FCPTARGETMAPPINGV2_Array(int NumEntries, out int allocatedSize)
        {

            int sizeofHBA_FCPSCSIENTRYV2 = Marshal.SizeOf(typeof(HBA_FCPSCSIENTRYV2));
            int sizeofHBA_FCPTARGETMAPPINGV2 = Marshal.SizeOf(typeof(HBA_FCPTARGETMAPPINGV2));
            IntPtr ptr = Marshal.AllocHGlobal(sizeofHBA_FCPTARGETMAPPINGV2 + ((NumEntries - 1) * sizeofHBA_FCPSCSIENTRYV2));
            allocatedSize = sizeofHBA_FCPTARGETMAPPINGV2 + ((NumEntries - 1) * sizeofHBA_FCPSCSIENTRYV2);
            if (bDebug)
            {
                // Fills the block with 0xFFFFFFFF so that bytes the native call left untouched
                // stand out in the hex dump.
                for (int i = 0; i < allocatedSize; i += 4)
                {
                    Marshal.WriteInt32(ptr, i, -1);
                }
            }
            // Stores the capacity in the first int32, the field later read as NumberOfEntries, so
            // the native call knows how many entries fit.
            Marshal.WriteInt32(ptr, NumEntries);
            return ptr;
        }

        /// <summary>
        /// Turns any non-OK status into an exception whose message names the call and the code.
        /// </summary>
        void CheckError(string msg, int err)
        {
            if (err != HBA_STATUS_OK)
            {
                throw new Exception("Exception in HBA_API: " + msg + ". Error = " + err);
            }
        }

    }
}
