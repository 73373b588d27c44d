using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The maintenance types an audit type covers (AuditTypes_MaintenanceTypes), as relations with Id1 the audit type and Id2 the maintenance type.
    /// </summary>
    public class AuditTypesMaintenanceTypesDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// For the service database. Link changes have no event type of their own, so the Update
        /// methods return no events either way.
        /// </summary>
        public AuditTypesMaintenanceTypesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
        }

        public AuditTypesMaintenanceTypesDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "AuditTypes_MaintenanceTypes", ("AuditTypeID", SqlDbType.Int, relation.Id1), ("MaintenanceTypeID", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "AuditTypes_MaintenanceTypes", relations, new[] { ("AuditTypeID", typeof(int)), ("MaintenanceTypeID", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT AuditTypeID, MaintenanceTypeID FROM AuditTypes_MaintenanceTypes",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["AuditTypeID"]), Id2 = Convert.ToInt32(r["MaintenanceTypeID"]) });
        }

        public List<int> GetMaintenanceTypesForAuditType(int id)
        {
            return ReadInts(mDbConnection, "SELECT MaintenanceTypeID FROM AuditTypes_MaintenanceTypes WHERE AuditTypeID = @id", Param("@id", SqlDbType.Int, id));
        }

        /// <summary>
        /// Replaces the audit type's maintenance types.
        /// </summary>
        public List<WcfEventLog> UpdateMaintenanceTypesForAuditType(int auditTypeId, IEnumerable<int> maintenanceTypeIds)
        {
            DbCommandHelper.Delete(mDbConnection, "AuditTypes_MaintenanceTypes", "AuditTypeID", auditTypeId);
            Add((maintenanceTypeIds ?? Enumerable.Empty<int>()).Distinct().Select(id => new WcfIdRelation { Id1 = auditTypeId, Id2 = id }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
