using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// Base for the tables of profiles held at locations by an owner (an employee or a group),
    /// with the owner in the given column and LocationId and ProfileId beside it.
    /// </summary>
    public abstract class AbstractLocationProfilesDb : IDbUpdater<WcfProfileToLocation>, IDbUpdaterBulk<WcfProfileToLocation>
    {
        protected readonly DbConnection mDbConnection;
        private readonly string mTable;
        private readonly string mOwnerColumn;

        protected AbstractLocationProfilesDb(DbConnection dbConnection, string table, string ownerColumn)
        {
            mDbConnection = dbConnection;
            mTable = table;
            mOwnerColumn = ownerColumn;
        }

        public void Add(WcfProfileToLocation item)
        {
            Insert(mDbConnection, mTable,
                (mOwnerColumn, SqlDbType.Int, item.OwnerID), ("LocationId", SqlDbType.Int, item.LocationID), ("ProfileId", SqlDbType.Int, item.ProfileID));
        }

        public void Add(List<WcfProfileToLocation> items)
        {
            BulkInsert(mDbConnection, mTable, items,
                new[] { (mOwnerColumn, typeof(int)), ("LocationId", typeof(int)), ("ProfileId", typeof(int)) },
                i => new object[] { i.OwnerID, i.LocationID, i.ProfileID });
        }

        public List<WcfProfileToLocation> GetListOfAll()
        {
            return Read(mDbConnection, $"SELECT {mOwnerColumn}, LocationId, ProfileId FROM {mTable}",
                r => new WcfProfileToLocation { OwnerID = Convert.ToInt32(r[mOwnerColumn]), LocationID = Convert.ToInt32(r["LocationId"]), ProfileID = Convert.ToInt32(r["ProfileId"]) });
        }

        /// <summary>
        /// Replaces the owner's profiles; each relation gives the location as TargetID. Profile
        /// assignments have no event type of their own, so no events are returned.
        /// </summary>
        protected List<WcfEventLog> ReplaceForOwner(int ownerId, IEnumerable<WcfProfileRelation> locationProfiles)
        {
            DbCommandHelper.Delete(mDbConnection, mTable, mOwnerColumn, ownerId);
            Add(locationProfiles.Distinct().Select(lp => new WcfProfileToLocation { OwnerID = ownerId, LocationID = lp.TargetID, ProfileID = lp.ProfileID }).ToList());
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Replaces the profiles held at the location; each relation gives the owner as TargetID.
        /// </summary>
        protected List<WcfEventLog> ReplaceForLocation(int locationId, IEnumerable<WcfProfileRelation> ownerProfiles)
        {
            DbCommandHelper.Delete(mDbConnection, mTable, "LocationId", locationId);
            Add(ownerProfiles.Distinct().Select(op => new WcfProfileToLocation { OwnerID = op.TargetID, LocationID = locationId, ProfileID = op.ProfileID }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
