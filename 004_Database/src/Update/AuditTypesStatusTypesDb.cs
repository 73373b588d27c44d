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
    /// The status types an audit type covers (AuditTypes_StatusTypes), as relations with Id1 the audit type and Id2 the status type.
    /// </summary>
    public class AuditTypesStatusTypesDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// For the service database. Link changes have no event type of their own, so the Update
        /// methods return no events either way.
        /// </summary>
        public AuditTypesStatusTypesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
        }

        public AuditTypesStatusTypesDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "AuditTypes_StatusTypes", ("AuditTypeID", SqlDbType.Int, relation.Id1), ("StatusTypeID", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "AuditTypes_StatusTypes", relations, new[] { ("AuditTypeID", typeof(int)), ("StatusTypeID", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT AuditTypeID, StatusTypeID FROM AuditTypes_StatusTypes",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["AuditTypeID"]), Id2 = Convert.ToInt32(r["StatusTypeID"]) });
        }

        public List<int> GetStatusTypesForAuditType(int id)
        {
            return ReadInts(mDbConnection, "SELECT StatusTypeID FROM AuditTypes_StatusTypes WHERE AuditTypeID = @id", Param("@id", SqlDbType.Int, id));
        }

        /// <summary>
        /// Replaces the audit type's status types.
        /// </summary>
        public List<WcfEventLog> UpdateStatusTypesForAuditType(int auditTypeId, IEnumerable<int> statusTypeIds)
        {
            DbCommandHelper.Delete(mDbConnection, "AuditTypes_StatusTypes", "AuditTypeID", auditTypeId);
            Add((statusTypeIds ?? Enumerable.Empty<int>()).Distinct().Select(id => new WcfIdRelation { Id1 = auditTypeId, Id2 = id }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
