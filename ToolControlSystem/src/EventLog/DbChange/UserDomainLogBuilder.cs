using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the user domains allowed to log in; the domain goes into Data.
    /// </summary>
    public static class UserDomainLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, string domain)
            => RootLogBuilder.Create(LogActions.UserDomainAdded, eventTime, employeeId, EventLogDataTypes.String, null, domain);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, string domain)
            => RootLogBuilder.Create(LogActions.UserDomainDeleted, eventTime, employeeId, EventLogDataTypes.String, null, domain);
    }
}
