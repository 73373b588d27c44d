using GuiShared.Diagnostics;

namespace GuiShared.ServiceInterface
{
    /// <summary>
    /// Checks the device clock against the service's time server and finishes the monitor with
    /// the result.
    /// </summary>
    public interface IServiceTimeSyncer
    {
        void UpdateTimeSyncStatus(string serverName, DiagnosticTestMonitor monitor);
    }
}
