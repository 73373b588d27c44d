using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for certifications a master tool requires. The master tool id goes
    /// into DataIDIs and the certification name into Data.
    /// </summary>
    public static class MasterTools_CertificationsLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int masterToolId, string certificationName)
            => RootLogBuilder.Create(LogActions.MasterToolCertificationAdded, eventTime, employeeId, EventLogDataTypes.MasterToolId, masterToolId, certificationName);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int masterToolId, string certificationName)
            => RootLogBuilder.Create(LogActions.MasterToolCertificationDeleted, eventTime, employeeId, EventLogDataTypes.MasterToolId, masterToolId, certificationName);
    }
}
