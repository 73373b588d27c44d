using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The location tree, kept as a closure table: LocationsClosure holds one row for every
    /// ancestor and descendant pair with the number of levels between them, and a depth 0 row for
    /// each location itself. In a relation Id1 is the parent and Id2 the child; -1 means no
    /// parent.
    /// </summary>
    public class LocationTreeDb : IDbUpdater<WcfIdRelation>
    {
        private readonly DbConnection mDbConnection;

        public LocationTreeDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        private static DbParameter Id(string name, int value) => Param(name, SqlDbType.Int, value);

        public void AddSelfRelation(int locationId)
        {
            Execute(mDbConnection, @"INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) SELECT @id, @id, 0
WHERE NOT EXISTS (SELECT 1 FROM LocationsClosure WHERE Ancestor = @id AND Descendant = @id)", Id("@id", locationId));
        }

        /// <summary>
        /// Adds a new leaf: its own row and one row for each ancestor of the parent. With parent -1
        /// only its own row is written.
        /// </summary>
        public void Add(WcfIdRelation relation)
        {
            AddSelfRelation(relation.Id2);
            Execute(mDbConnection, @"INSERT INTO LocationsClosure (Ancestor, Descendant, Depth)
SELECT Ancestor, @child, Depth + 1 FROM LocationsClosure WHERE Descendant = @parent",
                Id("@parent", relation.Id1), Id("@child", relation.Id2));
        }

        public bool DoesRelationExist(WcfIdRelation relation)
        {
            return Scalar(mDbConnection, "SELECT 1 FROM LocationsClosure WHERE Ancestor = @parent AND Descendant = @child",
                Id("@parent", relation.Id1), Id("@child", relation.Id2)) != null;
        }

        /// <summary>
        /// Puts the location and everything below it under the new parent.
        /// </summary>
        public void MoveSubTree(int locationId, int newParentId)
        {
            Execute(mDbConnection, @"DELETE FROM LocationsClosure
WHERE Descendant IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id)
  AND Ancestor NOT IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id);
INSERT INTO LocationsClosure (Ancestor, Descendant, Depth)
SELECT super.Ancestor, sub.Descendant, super.Depth + sub.Depth + 1
FROM LocationsClosure super CROSS JOIN LocationsClosure sub
WHERE super.Descendant = @newParentId AND sub.Ancestor = @id;",
                Id("@id", locationId), Id("@newParentId", newParentId));
        }

        public void MoveLeaf(int locationId, int newParentId)
        {
            MoveSubTree(locationId, newParentId);
        }

        /// <summary>
        /// Takes the location out of the paths of its descendants, so its children hang from its
        /// own parent.
        /// </summary>
        public void MoveChildrenUpOneLevel(int locationId)
        {
            Execute(mDbConnection, @"UPDATE LocationsClosure SET Depth = Depth - 1
WHERE Descendant IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id AND Depth > 0)
  AND Ancestor IN (SELECT Ancestor FROM LocationsClosure WHERE Descendant = @id AND Depth > 0);
DELETE FROM LocationsClosure WHERE Ancestor = @id AND Depth > 0;", Id("@id", locationId));
        }

        /// <summary>
        /// Gives every tree row of the old location id to the new id.
        /// </summary>
        public void RemapSubTree(int oldLocationId, int newLocationId)
        {
            Execute(mDbConnection, @"UPDATE LocationsClosure SET Ancestor = @newId WHERE Ancestor = @oldId;
UPDATE LocationsClosure SET Descendant = @newId WHERE Descendant = @oldId;",
                Id("@oldId", oldLocationId), Id("@newId", newLocationId));
        }

        /// <summary>
        /// True when the new parent is the location itself or below it.
        /// </summary>
        public bool IsNewParentCircularReference(int locationId, int newParentId)
        {
            return Scalar(mDbConnection, "SELECT 1 FROM LocationsClosure WHERE Ancestor = @id AND Descendant = @newParentId",
                Id("@id", locationId), Id("@newParentId", newParentId)) != null;
        }

        /// <summary>
        /// Direct parent and child links.
        /// </summary>
        public List<WcfIdRelation> GetParentChildList()
        {
            return Read(mDbConnection, "SELECT Ancestor, Descendant FROM LocationsClosure WHERE Depth = 1",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["Ancestor"]), Id2 = Convert.ToInt32(r["Descendant"]) });
        }

        /// <summary>
        /// Every location in the tree with its direct parent (-1 at the top), parents before their
        /// children, so adding the links in order rebuilds the tree.
        /// </summary>
        public List<WcfIdRelation> GetCompleteLinkList()
        {
            return Read(mDbConnection, @"SELECT COALESCE(p.Ancestor, -1) AS Parent, s.Descendant AS Child
FROM LocationsClosure s
LEFT JOIN LocationsClosure p ON p.Descendant = s.Descendant AND p.Depth = 1
WHERE s.Depth = 0
ORDER BY (SELECT COUNT(*) FROM LocationsClosure a WHERE a.Descendant = s.Descendant), s.Descendant",
                r => new WcfIdRelation { Id1 = Convert.ToInt32(r["Parent"]), Id2 = Convert.ToInt32(r["Child"]) });
        }

        public List<int> GetListOfChildrenIds(int locationId)
        {
            return ReadInts(mDbConnection, "SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id AND Depth > 0 ORDER BY Depth, Descendant",
                Id("@id", locationId));
        }

        /// <summary>
        /// SQL test "loc.LocationType IN (...)" for the location types whose events are logged
        /// under the location itself rather than under its parent.
        /// </summary>
        public static string GenerateNonMoveableLocationTypesSqlFilter(string locationAlias)
        {
            var types = Enum.GetValues(typeof(LocationTypes)).Cast<LocationTypes>().Distinct()
                .Where(t => t.IsNonMoveableTypeForEventParentLog()).Select(t => ((int)t).ToString());
            return $"{locationAlias}.LocationType IN ({string.Join(", ", types)})";
        }

        /// <summary>
        /// The location events are logged under: the location itself when its type is not
        /// moveable, otherwise its parent. -1 when there is none.
        /// </summary>
        public int GetParentLocationLoggingForLocationId(int locationId)
        {
            var id = Scalar(mDbConnection, $@"SELECT CASE WHEN {GenerateNonMoveableLocationTypesSqlFilter("loc")} THEN loc.ID ELSE tree.Ancestor END
FROM Locations loc
LEFT JOIN LocationsClosure tree ON tree.Descendant = loc.ID AND tree.Depth = 1
WHERE loc.ID = @id", Id("@id", locationId));
            return id == null ? -1 : Convert.ToInt32(id);
        }

        /// <summary>
        /// A lookup for GetParentLocationLoggingForLocationId that reads each location once. A null
        /// location, or one with no logging parent, gives null.
        /// </summary>
        public Func<int?, int?> GetParentLocationLoggingForLocationId_CachedGetter()
        {
            var cache = new DbCache<int?, int>(id =>
            {
                var parentId = GetParentLocationLoggingForLocationId(id);
                return parentId == -1 ? (int?)null : parentId;
            });
            return id => id == null ? null : cache.Get(id.Value);
        }

        private int GetNearestAncestorId(int locationId, int minimumDepth, Func<LocationTypes, bool> isWanted)
        {
            var ancestors = Read(mDbConnection, @"SELECT tree.Ancestor, loc.LocationType FROM LocationsClosure tree
INNER JOIN Locations loc ON loc.ID = tree.Ancestor
WHERE tree.Descendant = @id AND tree.Depth >= @minimumDepth ORDER BY tree.Depth",
                r => (id: Convert.ToInt32(r["Ancestor"]), type: (LocationTypes)Convert.ToInt32(r["LocationType"])),
                Id("@id", locationId), Id("@minimumDepth", minimumDepth));
            return ancestors.Where(a => isWanted(a.type)).Select(a => a.id).DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// The nearest device at or above the location, or -1.
        /// </summary>
        public int GetDeviceAncestorId(int locationId)
        {
            return GetNearestAncestorId(locationId, 0, t => t.IsDevice());
        }

        /// <summary>
        /// The nearest organisation (administration) location above the location, or -1.
        /// </summary>
        public int GetAdminAncestorId(int locationId)
        {
            return GetNearestAncestorId(locationId, 1, t => t == LocationTypes.OrgLocation);
        }

        /// <summary>
        /// SQL count of the employee's profiles, given directly or through a group at the location
        /// or above it, that hold the permission; both arguments are SQL expressions. The
        /// permission name is the Profiles column.
        /// </summary>
        public static string CreatePermissionCheckQuery(string employeeIdExpression, string locationIdExpression, Permissions permission)
        {
            return $@"SELECT COUNT(*) FROM LocationsClosure tree
WHERE tree.Descendant = {locationIdExpression} AND (
  EXISTS (SELECT 1 FROM Employees_Locations_Profiles elp INNER JOIN Profiles p ON p.ID = elp.ProfileId
          WHERE elp.LocationId = tree.Ancestor AND elp.EmployeeId = {employeeIdExpression} AND p.{permission} = 1)
  OR EXISTS (SELECT 1 FROM Groups_Locations_Profiles glp INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
          INNER JOIN Profiles p ON p.ID = glp.ProfileId
          WHERE glp.LocationId = tree.Ancestor AND eg.EmployeeId = {employeeIdExpression} AND p.{permission} = 1))";
        }

        public bool PermissionCheck(int employeeId, int locationId, Permissions permission)
        {
            return Convert.ToInt32(Scalar(mDbConnection, CreatePermissionCheckQuery("@employeeId", "@locationId", permission),
                Id("@employeeId", employeeId), Id("@locationId", locationId))) != 0;
        }

        /// <summary>
        /// True when the employee holds the permission at any location.
        /// </summary>
        public bool PermissionCheck(int employeeId, Permissions permission)
        {
            return Scalar(mDbConnection, $@"SELECT 1 FROM Employees_Locations_Profiles elp INNER JOIN Profiles p ON p.ID = elp.ProfileId
WHERE elp.EmployeeId = @employeeId AND p.{permission} = 1
UNION
SELECT 1 FROM Groups_Locations_Profiles glp INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
INNER JOIN Profiles p ON p.ID = glp.ProfileId WHERE eg.EmployeeId = @employeeId AND p.{permission} = 1",
                Id("@employeeId", employeeId)) != null;
        }
    }
}
