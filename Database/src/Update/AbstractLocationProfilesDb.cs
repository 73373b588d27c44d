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
        private Func<int, int, int, WcfEventLog> mProfileAdded;
        private Func<int, int, int, WcfEventLog> mProfileRemoved;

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
        /// Set by the forms built with a LogInfo: the events of a profile (owner, location,
        /// profile) added and removed.
        /// </summary>
        protected void LogProfiles(Func<int, int, int, WcfEventLog> added, Func<int, int, int, WcfEventLog> removed)
        {
            mProfileAdded = added;
            mProfileRemoved = removed;
        }

        /// <summary>
        /// Replaces the owner's profiles; each relation gives the location as TargetID. With
        /// LogProfiles set, the profiles added and removed are written to the event log and
        /// returned; otherwise no events.
        /// </summary>
        protected List<WcfEventLog> ReplaceForOwner(int ownerId, IEnumerable<WcfProfileRelation> locationProfiles)
        {
            var before = Held(mOwnerColumn, ownerId);
            DbCommandHelper.Delete(mDbConnection, mTable, mOwnerColumn, ownerId);
            Add(locationProfiles.Distinct().Select(lp => new WcfProfileToLocation { OwnerID = ownerId, LocationID = lp.TargetID, ProfileID = lp.ProfileID }).ToList());
            return Logged(before, locationProfiles.Select(lp => (ownerId, lp.TargetID, lp.ProfileID)));
        }

        /// <summary>
        /// Replaces the profiles held at the location; each relation gives the owner as TargetID.
        /// Logged as above.
        /// </summary>
        protected List<WcfEventLog> ReplaceForLocation(int locationId, IEnumerable<WcfProfileRelation> ownerProfiles)
        {
            var before = Held("LocationId", locationId);
            DbCommandHelper.Delete(mDbConnection, mTable, "LocationId", locationId);
            Add(ownerProfiles.Distinct().Select(op => new WcfProfileToLocation { OwnerID = op.TargetID, LocationID = locationId, ProfileID = op.ProfileID }).ToList());
            return Logged(before, ownerProfiles.Select(op => (op.TargetID, locationId, op.ProfileID)));
        }

        private List<(int owner, int location, int profile)> Held(string column, int id)
        {
            return mProfileAdded == null ? null : Read(mDbConnection, $"SELECT {mOwnerColumn}, LocationId, ProfileId FROM {mTable} WHERE {column} = @id",
                r => (Convert.ToInt32(r[mOwnerColumn]), Convert.ToInt32(r["LocationId"]), Convert.ToInt32(r["ProfileId"])), Param("@id", SqlDbType.Int, id));
        }

        private List<WcfEventLog> Logged(List<(int owner, int location, int profile)> before, IEnumerable<(int owner, int location, int profile)> after)
        {
            return AbstractIdRelationDb.LogChanges(before, after.Distinct().ToList(),
                (p, added) => (added ? mProfileAdded : mProfileRemoved)(p.owner, p.location, p.profile), mDbConnection);
        }
    }
}
