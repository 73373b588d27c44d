using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds device access events: sessions, menu-only access, lock failures and spontaneous
    /// unlocks. The device context comes from the given EventLogInfo.
    /// </summary>
    public static class AccessLogBuilder
    {
        /// <summary>
        /// The session employee is passed explicitly, since the event info may not carry it yet.
        /// specialLogData, when given, goes into Data.
        /// </summary>
        public static WcfEventLog SessionStarted(EventLogInfo eventInfo, int employeeId, string specialLogData)
            => eventInfo.CreateEventLogDevice(LogActions.SessionStarted, null, specialLogData, employeeId);

        /// <summary>
        /// Uses the time the session ended rather than the current time.
        /// </summary>
        public static WcfEventLog SessionCompleted(EventLogInfo eventInfo, int employeeId, DateTime timeStamp)
            => eventInfo.CreateEventLogDevice(LogActions.SessionCompleted, timeStamp, null, employeeId);

        public static WcfEventLog DeviceMenuOnlyAccessStarted(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.DeviceMenuOnlyAccessStarted, null);
        public static WcfEventLog DeviceMenuOnlyAccessEnded(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.DeviceMenuOnlyAccessEnded, null);

        public static WcfEventLog LockFailedLock(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.LockFailedLock, null);
        public static WcfEventLog LockFailedUnlock(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.LockFailedUnlock, null);

        /// <summary>
        /// The device was opened or closed without a session, so no employee is recorded.
        /// </summary>
        public static WcfEventLog UnlockedStartedSpontaneous(EventLogInfo eventInfo) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.UnlockedStartedSpontaneous, null);
        public static WcfEventLog UnlockedCompletedSpontaneous(EventLogInfo eventInfo) => eventInfo.CreateEventLogDeviceLoggedOut(LogActions.UnlockedCompletedSpontaneous, null);

        /// <summary>
        /// A refused badge scan. The matched employee, if any, is recorded; the scan source display
        /// value goes into DataIDIs and the raw scan value, when the caller passes one, into Data.
        /// </summary>
        public static WcfEventLog UnlockedFailedUnauthorizedUser(EventLogInfo eventInfo, int? employeeId, UserScanSourceDisplay scanSource, string scanValue)
        {
            var log = eventInfo.CreateEventLogDeviceLoggedOut(LogActions.UnlockedFailedUnauthorizedUser, null, scanValue);
            log.EmployeeId = employeeId;
            log.DataType = EventLogDataTypes.UserScanSources;
            log.DataIDIs = (int)scanSource;
            return log;
        }
    }
}
