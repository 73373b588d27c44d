/*
 * Builds the login scanner listeners, here one badge scanner, and disposes every listener in
 * ListenerList together.
 */
using System;
using System.Collections.Generic;
using GuiShared;
using GuiShared.BadgeScanners;

namespace KeylessEntry.Hardware;

#region log in scan manager object (handle log in)

internal class LogInScanManagerKeylessEntry : ILogInScanManager, IDisposable
{
    public LogInScanManagerKeylessEntry(IDeviceInfoBase deviceInfo)
    {
        ListenerList = new List<IDisposable>();

        // Passes the configured badge format, which is null when parameters are missing, and the
        // secondary reader id, with -1 when none is configured.
        ListenerList.Add(new RFIDeasBadgeScanner(deviceInfo, true, deviceInfo.DeviceParameters?.ServiceParameters?.BadgeScannerFormat, deviceInfo.DeviceParameters?.SecondaryBadgeReaderDeviceID ?? -1));
    }

    public void Dispose()
    {
        foreach (IDisposable d in ListenerList)
        {
            d.Dispose();
        }
    }

    public List<IDisposable> ListenerList { get; }
}

#endregion
