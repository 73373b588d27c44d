using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds the events of a device audit run by the logged-in employee.
    /// </summary>
    public static class AuditLogBuilder
    {
        public static WcfEventLog Started(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.AuditStarted, null);
        public static WcfEventLog Completed(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.AuditCompleted, null);
        public static WcfEventLog CompleteWithException(EventLogInfo eventInfo) => eventInfo.CreateEventLogDevice(LogActions.AuditCompletedWithException, null);

        /// <summary>
        /// The reason goes into Data.
        /// </summary>
        public static WcfEventLog Failed(EventLogInfo eventInfo, string reason) => eventInfo.CreateEventLogDevice(LogActions.AuditFailed, null, reason);
    }
}
