using System;
using System.Collections.Generic;

namespace TpdHostInfo
{
    public class TpdHostInfoHelper
    {
        public DebugFlag HostInfoDebugFlag = DebugFlag.NoDebugFlag;
        public int NumberOfEnclosureDevices;
        public int isFirstTime = 1;
        public int iSendInqCnt;

        public Dictionary<string, string> GetHostInfo(bool useCache) { throw new NotImplementedException(); }
        public bool SendHostInfo(Dictionary<string, string> info) { throw new NotImplementedException(); }
        public bool SendHostInfo(string inserv, Dictionary<string, string> info) { throw new NotImplementedException(); }
        public Dictionary<string, Dictionary<string, string>> ReceiveHostInfo() { throw new NotImplementedException(); }
        public void EmptyCache() { throw new NotImplementedException(); }
    }
}
