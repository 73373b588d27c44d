namespace GuiShared.BadgeScanners
{
    /// <summary>
    /// The pcProx API on Linux: the same calls, which the runtime resolves to libpcProxAPI.so.
    /// </summary>
    public class RFIDeasPcProxLinux : RFIdeasPcProxApi
    {
    }
}
