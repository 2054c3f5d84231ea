using System;
using System.Runtime.InteropServices;

namespace TpdHostInfo
{
    /// <summary>
    /// SCSI commands through the Windows SCSI port driver: IOCTL_SCSI_PASS_THROUGH on a port
    /// (\\.\ScsiPort2:) or a device that CreateFile opens.
    /// </summary>
    public class DeviceIoControlHelper
    {
        public const uint IOCTL_SCSI_PASS_THROUGH = 0x4D004;
        public const byte SCSI_IOCTL_DATA_OUT = 0;
        public const byte SCSI_IOCTL_DATA_IN = 1;
        private const uint GENERIC_READ_WRITE = 0xC0000000;
        private const uint FILE_SHARE_READ_WRITE = 3;
        private const uint OPEN_EXISTING = 3;
        private const int SenseLength = 32;

        [StructLayout(LayoutKind.Sequential)]
        private struct SCSI_PASS_THROUGH
        {
            public ushort Length;
            public byte ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
            public uint DataTransferLength, TimeOutValue;
            public UIntPtr DataBufferOffset;
            public uint SenseInfoOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Cdb;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize, out uint returned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Sends an INQUIRY; the data comes back cut to the length that it gives itself.
        /// </summary>
        public bool DoScsiInquiry(string path, out byte[] inquiry, byte[] address)
        {
            inquiry = new byte[255];
            if (!ScsiPassThrough(path, address, new byte[] { 0x12, 0, 0, 0, 255, 0 }, SCSI_IOCTL_DATA_IN, ref inquiry) || inquiry.Length < 5)
            {
                inquiry = null;
                return false;
            }
            Array.Resize(ref inquiry, Math.Min(inquiry.Length, inquiry[4] + 5));
            return true;
        }

        /// <summary>
        /// Sends one CDB to the device at address (bus, target, lun; none for a device opened by
        /// its own name). Data goes out from data, or comes in to it; either way data is then cut
        /// to what was transferred. False when the device does not open, the request fails or the
        /// SCSI status is not GOOD.
        /// </summary>
        public bool ScsiPassThrough(string path, byte[] address, byte[] cdb, byte direction, ref byte[] data)
        {
            IntPtr handle = CreateFile(path, GENERIC_READ_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle == new IntPtr(-1)) return false;
            int header = Marshal.SizeOf(typeof(SCSI_PASS_THROUGH));
            int size = header + SenseLength + data.Length;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                var spt = new SCSI_PASS_THROUGH();
                spt.Length = (ushort)header;
                if (address.Length == 3)
                {
                    spt.PathId = address[0];
                    spt.TargetId = address[1];
                    spt.Lun = address[2];
                }
                spt.CdbLength = (byte)cdb.Length;
                spt.SenseInfoLength = SenseLength;
                spt.DataIn = direction;
                spt.DataTransferLength = (uint)data.Length;
                spt.TimeOutValue = 30;
                spt.SenseInfoOffset = (uint)header;
                spt.DataBufferOffset = new UIntPtr((uint)(header + SenseLength));
                spt.Cdb = new byte[16];
                cdb.CopyTo(spt.Cdb, 0);
                Marshal.StructureToPtr(spt, buffer, false);
                Marshal.Copy(data, 0, buffer + header + SenseLength, data.Length);

                uint returned;
                if (!DeviceIoControl(handle, IOCTL_SCSI_PASS_THROUGH, buffer, (uint)size, buffer, (uint)size, out returned, IntPtr.Zero))
                    return false;
                spt = (SCSI_PASS_THROUGH)Marshal.PtrToStructure(buffer, typeof(SCSI_PASS_THROUGH));
                if (spt.ScsiStatus != 0) return false;
                data = new byte[Math.Min(spt.DataTransferLength, (uint)data.Length)];
                Marshal.Copy(buffer + header + SenseLength, data, 0, data.Length);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                CloseHandle(handle);
            }
        }
    }
}
