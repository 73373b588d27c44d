/*
 * Reads and replaces the profiles employees hold at locations, with the replacement logic in
 * AbstractLocationProfilesDb set up for the EmployeeId column. The LogInfo constructor adds
 * callbacks that build an event log entry for each profile added or removed.
 * GetLocationsTreeProfilePickerForEmployee runs four queries: held profiles, grantable profiles,
 * inherited profiles and active locations. It then links the location rows into parent and child
 * nodes and fills each node from the three lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Database.ChangeLogging;
using Database.DisplayClasses;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The profiles employees hold at locations (Employees_Locations_Profiles). A profile held at
    /// a location applies there and below it.
    /// </summary>
    public class EmployeeLocationProfilesDb : AbstractLocationProfilesDb
    {
        public EmployeeLocationProfilesDb(LogInfo logInfo) : this(logInfo.DbConnection)
        {
            // Each callback looks up the employee's home location when it is called, on the
            // logInfo connection.
            LogProfiles((employee, location, profile) => EmployeeLogBuilder.LocationProfileAdded(logInfo.LogTime, logInfo.EmployeeId, employee, HomeLocationId(logInfo.DbConnection, "Employees", employee), location, profile),
                (employee, location, profile) => EmployeeLogBuilder.LocationProfileRemoved(logInfo.LogTime, logInfo.EmployeeId, employee, HomeLocationId(logInfo.DbConnection, "Employees", employee), location, profile));
        }

        public EmployeeLocationProfilesDb(DbConnection dbConnection) : base(dbConnection, "Employees_Locations_Profiles", "EmployeeId")
        {
        }

        /// <summary>
        /// Replaces the employee's whole set of location profiles and returns the event logs that
        /// ReplaceForOwner yields.
        /// </summary>
        public List<WcfEventLog> UpdateLocationProfilesForEmployee(int employeeId, IEnumerable<WcfProfileRelation> locationProfiles) => ReplaceForOwner(employeeId, locationProfiles);

        public List<WcfEventLog> UpdateEmployeeProfilesForLocation(int locationId, IEnumerable<WcfProfileRelation> employeeProfiles) => ReplaceForLocation(locationId, employeeProfiles);

        /// <summary>
        /// The active locations as a tree for choosing the employee's profiles: each node has the
        /// profile the employee holds there (-1 for none), the profiles the viewing employee may
        /// grant there, and the profiles the employee gets from above it or through groups.
        /// </summary>
        public List<LocationTreeProfilePicker> GetLocationsTreeProfilePickerForEmployee(int employeeId, int viewingEmployeeId)
        {
            var employee = Param("@employeeId", SqlDbType.Int, employeeId);
            // Grouped by location and First taken, so if the employee has several rows at one
            // location, only one is shown as selected, depending on the row order returned.
            var held = Read(mDbConnection, @"SELECT elp.LocationId, p.ID, p.Name FROM Employees_Locations_Profiles elp
INNER JOIN Profiles p ON p.ID = elp.ProfileId WHERE elp.EmployeeId = @employeeId",
                r => (locationId: Convert.ToInt32(r["LocationId"]), profile: new NameId(Convert.ToInt32(r["ID"]), DbCommandHelper.String(r, "Name"))), employee)
                .GroupBy(h => h.locationId).ToDictionary(g => g.Key, g => g.First().profile);
            // HeldProfilesSubQuery lists the viewing employee's profiles per location; it is closed
            // here by joining the profiles they may grant.
            var grantable = Read(mDbConnection, "SELECT grants.LocationId, p.ID, p.Name FROM " + QueryStrings.HeldProfilesSubQuery
                + @" held INNER JOIN ProfilesGranting pg ON pg.GrantingProfileId = held.Id) grants
INNER JOIN Profiles p ON p.ID = grants.TargetProfileId WHERE p.ReplacementProfileId IS NULL",
                r => (locationId: Convert.ToInt32(r["LocationId"]), profile: new NameId(Convert.ToInt32(r["ID"]), DbCommandHelper.String(r, "Name"))),
                Param("@viewingEmployeeId", SqlDbType.Int, viewingEmployeeId))
                .ToLookup(g => g.locationId, g => g.profile);
            // The first half covers only locations strictly below where the employee holds a
            // profile (Depth > 0), naming that location as grantor. The second half has no depth
            // limit, so a group's own location is included, and the group is named as grantor.
            // UNION drops duplicate rows.
            var inherited = Read(mDbConnection, @"SELECT tree.Descendant AS LocationId, p.ID, p.Name, loc.ID AS GrantorId, loc.Name AS GrantorName, 0 AS IsGroup
FROM Employees_Locations_Profiles elp
INNER JOIN LocationsClosure tree ON tree.Ancestor = elp.LocationId AND tree.Depth > 0
INNER JOIN Profiles p ON p.ID = elp.ProfileId INNER JOIN Locations loc ON loc.ID = elp.LocationId
WHERE elp.EmployeeId = @employeeId
UNION
SELECT tree.Descendant, p.ID, p.Name, g.ID, g.Name, 1
FROM Employees_Groups eg INNER JOIN Groups_Locations_Profiles glp ON glp.GroupId = eg.GroupId
INNER JOIN LocationsClosure tree ON tree.Ancestor = glp.LocationId
INNER JOIN Profiles p ON p.ID = glp.ProfileId INNER JOIN Groups g ON g.ID = eg.GroupId
WHERE eg.EmployeeId = @employeeId",
                r => (locationId: Convert.ToInt32(r["LocationId"]), profile: new InheritedProfileDisplay(Convert.ToInt32(r["ID"]), DbCommandHelper.String(r, "Name"),
                    Convert.ToInt32(r["GrantorId"]), DbCommandHelper.String(r, "GrantorName"), Convert.ToInt32(r["IsGroup"]) != 0)),
                Param("@employeeId", SqlDbType.Int, employeeId))
                .ToLookup(i => i.locationId, i => i.profile);

            // A location with no depth-1 ancestor gets its own ID as ParentId through COALESCE. A
            // child of a deactivated location keeps that location's ID, so it appears under no
            // node's Children.
            var nodes = Read(mDbConnection, @"SELECT loc.ID, loc.Name, loc.LocationType, loc.CustomerID, COALESCE(parent.Ancestor, loc.ID) AS ParentId
FROM Locations loc LEFT JOIN LocationsClosure parent ON parent.Descendant = loc.ID AND parent.Depth = 1
WHERE loc.Deactivated = 0",
                r => new LocationTreeProfilePicker(Convert.ToInt32(r["ID"]), DbCommandHelper.String(r, "Name"), (LocationTypes)Convert.ToInt32(r["LocationType"]),
                    Convert.ToInt32(r["ParentId"]), null, null, DbCommandHelper.String(r, "CustomerID")));
            foreach (var node in nodes)
            {
                node.InheritedProfiles = inherited[node.Id].ToList();
                // n.Id != node.Id keeps a root, whose ParentId is itself, out of its own Children.
                // Children hold the same objects as the list, so the fields set in the next loop
                // show in the tree too.
                node.Children = nodes.Where(n => n.ParentId == node.Id && n.Id != node.Id).ToList();
            }
            foreach (var node in nodes)
            {
                // When nothing is held at the location, selected stays null and the -1 placeholder
                // is used.
                held.TryGetValue(node.Id, out var selected);
                node.SelectedProfile = selected ?? new NameId(-1, string.Empty);
                // The -1 entry always comes first, so "none" can be picked. A location with no
                // grantable profiles offers only that entry.
                node.GrantableProfiles = new[] { new NameId(-1, string.Empty) }.Concat(grantable[node.Id]).ToList();
            }
            // The flat list holds every active location, roots and children alike.
            return nodes;
        }
    }
}
