/*
 * Keeps the AuditTypes_Locations links between audit types and locations, replaceable from either
 * side. Built with a LogInfo, updates write and return one event per link added or removed; built
 * from a bare connection, they return none.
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
    /// The locations an audit type is used at (AuditTypes_Locations), as relations with Id1 the audit type and Id2 the location.
    /// </summary>
    public class AuditTypesLocationsDb : AbstractIdRelationDb
    {
        public AuditTypesLocationsDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            LogLinks((auditType, location) => AuditTypeLogBuilder.LocationAdded(logInfo.LogTime, logInfo.EmployeeId, auditType, location),
                (auditType, location) => AuditTypeLogBuilder.LocationRemoved(logInfo.LogTime, logInfo.EmployeeId, auditType, location));
        }

        public AuditTypesLocationsDb(DbConnection dbConnection) : base(dbConnection, "AuditTypes_Locations", "AuditTypeID", "LocationID")
        {
        }

        public List<int> GetLocationsForAuditType(int id) => GetId2s(id);

        /// <summary>
        /// A null list counts as empty, so every link of the audit type is deleted. E.g. locations
        /// {3,5} replaced by {5,5,7}: rows 5 and 7 are stored and, when logging, LocationAdded for
        /// 7 and LocationRemoved for 3.
        /// </summary>
        public List<WcfEventLog> UpdateLocationsForAuditType(int auditTypeId, IEnumerable<int> locationIds) => ReplaceId2s(auditTypeId, locationIds ?? Enumerable.Empty<int>());

        public List<WcfEventLog> UpdateAuditTypesForLocation(int locationId, IEnumerable<int> auditTypeIds) => ReplaceId1s(locationId, auditTypeIds ?? Enumerable.Empty<int>());
    }
}
