/*
 * Keeps the AuditTypes_MaintenanceTypes links from audit types to the maintenance types they
 * cover, read and replaced per audit type only. The LogInfo constructor chains to the connection
 * one and then registers builders, so replacements write and return added and removed events;
 * without it they return an empty list.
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
    /// The maintenance types an audit type covers (AuditTypes_MaintenanceTypes), as relations with Id1 the audit type and Id2 the maintenance type.
    /// </summary>
    public class AuditTypesMaintenanceTypesDb : AbstractIdRelationDb
    {
        public AuditTypesMaintenanceTypesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            LogLinks((auditType, maintenanceType) => AuditTypeLogBuilder.MaintenanceTypeAdded(logInfo.LogTime, logInfo.EmployeeId, auditType, maintenanceType),
                (auditType, maintenanceType) => AuditTypeLogBuilder.MaintenanceTypeRemoved(logInfo.LogTime, logInfo.EmployeeId, auditType, maintenanceType));
        }

        public AuditTypesMaintenanceTypesDb(DbConnection dbConnection) : base(dbConnection, "AuditTypes_MaintenanceTypes", "AuditTypeID", "MaintenanceTypeID")
        {
        }

        public List<int> GetMaintenanceTypesForAuditType(int id) => GetId2s(id);

        /// <summary>
        /// Null means no maintenance types: every row of the audit type is deleted and, when
        /// logging, one removal event is made per former link.
        /// </summary>
        public List<WcfEventLog> UpdateMaintenanceTypesForAuditType(int auditTypeId, IEnumerable<int> maintenanceTypeIds) => ReplaceId2s(auditTypeId, maintenanceTypeIds ?? Enumerable.Empty<int>());
    }
}
