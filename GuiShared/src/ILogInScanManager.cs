using System;

namespace GuiShared
{
    /// <summary>
    /// Owns the device's badge and log-in scan listeners until it is disposed.
    /// </summary>
    public interface ILogInScanManager : IDisposable
    {
    }
}
