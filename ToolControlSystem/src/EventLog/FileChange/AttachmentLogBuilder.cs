using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.FileChange
{
    /// <summary>
    /// Builds audit entries for attachment files added to or removed from an object.
    /// </summary>
    public static class AttachmentLogBuilder
    {
        /// <summary>
        /// The owner is given in the slot that fits its kind: an employee as the affected
        /// employee, a device by its tool id, a transaction by its session, a location as the
        /// source, or any other object by dataType and dataId. The attachment name goes into
        /// Data.
        /// </summary>
        public static WcfEventLog CreateAttachmentLog(bool isDeleting, int employeeId, int? affectedEmployeeId, int? toolId, int? sessionId, EventLogDataTypes dataType, int? dataId, string attachmentName, int? locationId, int? parentLocationId)
        {
            return new WcfEventLog
            {
                Action = isDeleting ? LogActions.AttachmentDeleted : LogActions.AttachmentAdded,
                EventTime = DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = affectedEmployeeId,
                ToolId = toolId,
                SessionID = sessionId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                DataType = dataType,
                DataIDIs = dataId,
                Data = attachmentName
            };
        }
    }
}
