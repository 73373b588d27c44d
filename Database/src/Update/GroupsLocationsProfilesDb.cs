/*
 * Keeps the Groups_Locations_Profiles rows through the shared location-profile base class, with
 * GroupId as the owner column, and exposes replacement either by group or by location; each
 * returns the event list the base class builds.
 */
using System.Collections.Generic;
using System.Data.Common;
using Database.ChangeLogging;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The profiles groups hold at locations (Groups_Locations_Profiles). A profile held at
    /// a location applies there and below it.
    /// </summary>
    public class GroupsLocationsProfilesDb : AbstractLocationProfilesDb
    {
        public GroupsLocationsProfilesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            // Registers the builders for added and removed events; each looks up the group's home
            // location on the logging connection at the moment an event is built.
            LogProfiles((group, location, profile) => GroupLogBuilder.LocationProfileAdded(logInfo.LogTime, logInfo.EmployeeId, group, HomeLocationId(logInfo.DbConnection, "Groups", group), location, profile),
                (group, location, profile) => GroupLogBuilder.LocationProfileRemoved(logInfo.LogTime, logInfo.EmployeeId, group, HomeLocationId(logInfo.DbConnection, "Groups", group), location, profile));
        }

        /// <summary>
        /// Only the table and owner column are fixed on this path; no log builders are registered
        /// here.
        /// </summary>
        public GroupsLocationsProfilesDb(DbConnection dbConnection) : base(dbConnection, "Groups_Locations_Profiles", "GroupId")
        {
        }

        public List<WcfEventLog> UpdateLocationProfilesForGroup(int groupId, IEnumerable<WcfProfileRelation> locationProfiles) => ReplaceForOwner(groupId, locationProfiles);

        public List<WcfEventLog> UpdateGroupProfilesForLocation(int locationId, IEnumerable<WcfProfileRelation> groupProfiles) => ReplaceForLocation(locationId, groupProfiles);
    }
}
