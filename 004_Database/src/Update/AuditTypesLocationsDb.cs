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
    /// The locations an audit type is used at (AuditTypes_Locations), as relations with Id1 the audit type and Id2 the location.
    /// </summary>
    public class AuditTypesLocationsDb : IDbUpdater<WcfIdRelation>, IDbUpdaterBulk<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// For the service database. Link changes have no event type of their own, so the Update
        /// methods return no events either way.
        /// </summary>
        public AuditTypesLocationsDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
        }

        public AuditTypesLocationsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfIdRelation relation)
        {
            Insert(mDbConnection, "AuditTypes_Locations", ("AuditTypeID", SqlDbType.Int, relation.Id1), ("LocationID", SqlDbType.Int, relation.Id2));
        }

        public void Add(List<WcfIdRelation> relations)
        {
            BulkInsert(mDbConnection, "AuditTypes_Locations", relations, new[] { ("AuditTypeID", typeof(int)), ("LocationID", typeof(int)) },
                r => new object[] { r.Id1, r.Id2 });
        }

        public List<WcfIdRelation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT AuditTypeID, LocationID FROM AuditTypes_Locations",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["AuditTypeID"]), Id2 = Convert.ToInt32(r["LocationID"]) });
        }

        public List<int> GetLocationsForAuditType(int id)
        {
            return ReadInts(mDbConnection, "SELECT LocationID FROM AuditTypes_Locations WHERE AuditTypeID = @id", Param("@id", SqlDbType.Int, id));
        }

        /// <summary>
        /// Replaces the audit type's locations.
        /// </summary>
        public List<WcfEventLog> UpdateLocationsForAuditType(int auditTypeId, IEnumerable<int> locationIds)
        {
            DbCommandHelper.Delete(mDbConnection, "AuditTypes_Locations", "AuditTypeID", auditTypeId);
            Add((locationIds ?? Enumerable.Empty<int>()).Distinct().Select(id => new WcfIdRelation { Id1 = auditTypeId, Id2 = id }).ToList());
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Replaces the audit types used at the location.
        /// </summary>
        public List<WcfEventLog> UpdateAuditTypesForLocation(int locationId, IEnumerable<int> auditTypeIds)
        {
            DbCommandHelper.Delete(mDbConnection, "AuditTypes_Locations", "LocationID", locationId);
            Add((auditTypeIds ?? Enumerable.Empty<int>()).Distinct().Select(id => new WcfIdRelation { Id1 = id, Id2 = locationId }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
