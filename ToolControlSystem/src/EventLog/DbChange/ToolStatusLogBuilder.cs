using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for statuses set on, changed on or cleared from a tool. The status id
    /// goes into DataIDIs and any note into Data; the employee tied to the status is the affected
    /// employee.
    /// </summary>
    public static class ToolStatusLogBuilder
    {
        private static WcfEventLog Create(LogActions action, int? employeeId, int? statusEmployeeId, int toolId, int toolHomeLocationId, int? toolHomeParentId, int statusId, DateTime? eventTime, string note)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = statusEmployeeId,
                ToolId = toolId,
                LocationSourceID = toolHomeLocationId,
                ParentSourceID = toolHomeParentId,
                DataType = EventLogDataTypes.StatusType,
                DataIDIs = statusId,
                Data = note
            };
        }

        private static WcfEventLog Create(LogActions action, int? employeeId, int? statusEmployeeId, int toolId, int toolHomeLocationId, int? toolHomeParentId, int statusId, EventLogInfo eventLogInfo, DateTime? eventTime, string note)
        {
            var log = Create(action, employeeId, statusEmployeeId, toolId, toolHomeLocationId, toolHomeParentId, statusId, eventTime, note);
            log.SessionID = eventLogInfo?.SessionID;
            log.DeviceID = eventLogInfo?.DeviceLocationId;
            return log;
        }

        public static WcfEventLog Added(int? employeeId, int? statusEmployeeId, int toolId, int toolHomeLocationId, int? toolHomeParentId, int statusId, EventLogInfo eventLogInfo, DateTime? eventTime, string note = null)
            => Create(LogActions.ToolStatusAdded, employeeId, statusEmployeeId, toolId, toolHomeLocationId, toolHomeParentId, statusId, eventLogInfo, eventTime, note);

        public static WcfEventLog Modified(int? employeeId, int? statusEmployeeId, int toolId, int toolHomeLocationId, int? toolHomeParentId, int statusId, EventLogInfo eventLogInfo, DateTime? eventTime, string note = null)
            => Create(LogActions.ToolStatusModified, employeeId, statusEmployeeId, toolId, toolHomeLocationId, toolHomeParentId, statusId, eventLogInfo, eventTime, note);

        public static WcfEventLog Deleted(int? employeeId, int? statusEmployeeId, int toolId, int toolHomeLocationId, int? toolHomeParentId, int statusId, EventLogInfo eventLogInfo, DateTime? eventTime, string note = null)
            => Create(LogActions.ToolStatusDeleted, employeeId, statusEmployeeId, toolId, toolHomeLocationId, toolHomeParentId, statusId, eventLogInfo, eventTime, note);

        /// <summary>
        /// A request to set or clear a status, logged whether or not it changes anything. The
        /// device the tool belongs to is recorded so notifications can wait for that device.
        /// </summary>
        public static WcfEventLog ChangeRequested(bool clearing, int? employeeId, int? statusEmployeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int statusId, int deviceLocationId, DateTime? eventTime)
        {
            var log = Create(clearing ? LogActions.StatusClearRequest : LogActions.StatusChangeRequest, employeeId, statusEmployeeId, toolId, toolHomeLocationId, toolHomeParentId, statusId, eventTime, null);
            log.DeviceID = deviceLocationId;
            return log;
        }
    }
}
