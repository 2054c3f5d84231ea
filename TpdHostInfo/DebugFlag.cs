namespace TpdHostInfo
{
    /// <summary>
    /// Narrows or widens what TpdHostInfoHelper collects: iSCSI only, FC only, or a dump of the
    /// HBA API's data into the log.
    /// </summary>
    public enum DebugFlag
    {
        NoDebugFlag,
        IscsiOnly,
        FcOnly,
        DumpHbaApi
    }
}
