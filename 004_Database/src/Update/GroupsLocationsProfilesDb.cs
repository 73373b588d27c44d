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
    /// The profiles groups hold at locations (Groups_Locations_Profiles). A profile held at
    /// a location applies there and below it.
    /// </summary>
    public class GroupsLocationsProfilesDb : IDbUpdater<WcfProfileToLocation>, IDbUpdaterBulk<WcfProfileToLocation>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// For the service database. Profile assignments have no event type of their own, so the
        /// Update methods return no events either way.
        /// </summary>
        public GroupsLocationsProfilesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
        }

        public GroupsLocationsProfilesDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfProfileToLocation item)
        {
            Insert(mDbConnection, "Groups_Locations_Profiles",
                ("GroupId", SqlDbType.Int, item.OwnerID), ("LocationId", SqlDbType.Int, item.LocationID), ("ProfileId", SqlDbType.Int, item.ProfileID));
        }

        public void Add(List<WcfProfileToLocation> items)
        {
            BulkInsert(mDbConnection, "Groups_Locations_Profiles", items,
                new[] { ("GroupId", typeof(int)), ("LocationId", typeof(int)), ("ProfileId", typeof(int)) },
                i => new object[] { i.OwnerID, i.LocationID, i.ProfileID });
        }

        public List<WcfProfileToLocation> GetListOfAll()
        {
            return Read(mDbConnection, "SELECT GroupId, LocationId, ProfileId FROM Groups_Locations_Profiles",
                r => new WcfProfileToLocation { OwnerID = Convert.ToInt32(r["GroupId"]), LocationID = Convert.ToInt32(r["LocationId"]), ProfileID = Convert.ToInt32(r["ProfileId"]) });
        }

        /// <summary>
        /// Replaces the group's profiles; each relation gives the location as TargetID.
        /// </summary>
        public List<WcfEventLog> UpdateLocationProfilesForGroup(int groupId, IEnumerable<WcfProfileRelation> locationProfiles)
        {
            DbCommandHelper.Delete(mDbConnection, "Groups_Locations_Profiles", "GroupId", groupId);
            Add(locationProfiles.Distinct().Select(lp => new WcfProfileToLocation { OwnerID = groupId, LocationID = lp.TargetID, ProfileID = lp.ProfileID }).ToList());
            return new List<WcfEventLog>();
        }

        /// <summary>
        /// Replaces the profiles held at the location; each relation gives the group as TargetID.
        /// </summary>
        public List<WcfEventLog> UpdateGroupProfilesForLocation(int locationId, IEnumerable<WcfProfileRelation> groupProfiles)
        {
            DbCommandHelper.Delete(mDbConnection, "Groups_Locations_Profiles", "LocationId", locationId);
            Add(groupProfiles.Distinct().Select(gp => new WcfProfileToLocation { OwnerID = gp.TargetID, LocationID = locationId, ProfileID = gp.ProfileID }).ToList());
            return new List<WcfEventLog>();
        }
    }
}
