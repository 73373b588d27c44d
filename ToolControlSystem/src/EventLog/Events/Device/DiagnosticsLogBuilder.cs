using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds device diagnostics events.
    /// </summary>
    public static class DiagnosticsLogBuilder
    {
        public static WcfEventLog CorruptDbRestoredFromBackup(EventLogInfo eventInfo) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.CorruptDbRestoredFromBackup, null);

        /// <summary>
        /// The drive description, e.g. its name, free space and label, goes into Data.
        /// </summary>
        public static WcfEventLog DeviceLowDriveSpaceDetected(EventLogInfo eventInfo, string driveInfo) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.DeviceLowDriveSpaceDetected, null, driveInfo);

        /// <summary>
        /// Requested from a menu, so the logged-in employee is recorded.
        /// </summary>
        public static WcfEventLog HardwareReinitForced(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.HardwareReinitForced, null);
    }
}
