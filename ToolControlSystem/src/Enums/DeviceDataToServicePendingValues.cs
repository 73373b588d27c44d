/*
 * Flags for data a device still has to send to the service; PendingUpdatesAndLogsPending and
 * FileTransferRequests alias single bits.
 */
using System;

namespace ToolControlSystem.Enums
{
    [Flags]
    public enum DeviceDataToServicePendingValues
    {
        None = 0,
        EventLog = 1,
        PendingUpdates = 2,
        AutomationPending = 4,
        FileTransferPending = 8,
        PendingUpdatesAndLogsPending = PendingUpdates,

        FileTransferRequests = FileTransferPending
    }
}
