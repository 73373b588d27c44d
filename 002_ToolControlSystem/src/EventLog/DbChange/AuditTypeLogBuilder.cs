using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for audit types; the name goes into Data.
    /// </summary>
    public static class AuditTypeLogBuilder
    {
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int auditTypeId, string name)
            => RootLogBuilder.Create(LogActions.AuditTypeDeleted, eventTime, employeeId, EventLogDataTypes.AuditType, auditTypeId, name);
    }
}
