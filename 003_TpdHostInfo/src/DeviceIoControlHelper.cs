using System;

namespace TpdHostInfo
{
    public class DeviceIoControlHelper
    {
        public bool DoScsiInquiry(string path, out byte[] inquiry, byte[] address)
        {
            throw new NotImplementedException();
        }
    }
}
