/*
 * Keeps the AuditTypes_StatusTypes links from audit types to status types, read and replaced per
 * audit type. Events are written and returned only when built from a LogInfo, whose LogTime and
 * EmployeeId stamp each one.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    /// <summary>
    /// The status types an audit type covers (AuditTypes_StatusTypes), as relations with Id1 the audit type and Id2 the status type.
    /// </summary>
    public class AuditTypesStatusTypesDb : AbstractIdRelationDb
    {
        public AuditTypesStatusTypesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            LogLinks((auditType, statusType) => AuditTypeLogBuilder.StatusTypeAdded(logInfo.LogTime, logInfo.EmployeeId, auditType, statusType),
                (auditType, statusType) => AuditTypeLogBuilder.StatusTypeRemoved(logInfo.LogTime, logInfo.EmployeeId, auditType, statusType));
        }

        public AuditTypesStatusTypesDb(DbConnection dbConnection) : base(dbConnection, "AuditTypes_StatusTypes", "AuditTypeID", "StatusTypeID")
        {
        }

        public List<int> GetStatusTypesForAuditType(int id) => GetId2s(id);

        /// <summary>
        /// Deletes then reinserts the distinct ids, so sending the same set again stores the same
        /// rows and logs no events.
        /// </summary>
        public List<WcfEventLog> UpdateStatusTypesForAuditType(int auditTypeId, IEnumerable<int> statusTypeIds) => ReplaceId2s(auditTypeId, statusTypeIds ?? Enumerable.Empty<int>());
    }
}
