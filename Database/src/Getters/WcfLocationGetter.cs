using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    /// <summary>
    /// Reads locations along with their tag and contact from left joins. Hierarchy queries use the
    /// LocationsClosure table of ancestor, descendant and depth rows.
    /// </summary>
    public class WcfLocationGetter : AbstractGetter<WcfLocation>
    {
        /// <summary>
        /// The column names that will be selected.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>()
        {
            "Id", "LocationType", "Deactivated", "CustomerId", "Name",
            "TemplateId", "Notes",
        };

        /// <summary>
        /// Constructs a WcfLocationGetter object by initializing the parameters to use with derived functions.
        /// </summary>
        public WcfLocationGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        #region query builder

        /// <summary>
        /// Gets the Table name within the Database.
        /// </summary>
        public override string Table { get { return "Locations"; } }

        /// <summary>
        /// Gets the local alias used in the query.
        /// </summary>
        protected override string LocalAlias { get { return "l"; } }

        /// <summary>
        /// Returns the next available id based off of the local database.
        /// </summary>
        /// <returns></returns>
        public override int GetNextAvailableLocalId()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Gets Locations that are joined to other tables in the database depending on which extend the base Location configuration.
        /// </summary>
        /// <returns></returns>
        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // These joins add the Tag and ContactId columns that extraction reads. A location with
            // several tags or contacts returns one row for each.
            return new List<IQueryBuilder>() {
                GetTagJoinedToLocation(),
                GetContactIdJoinedToLocation(),
            };
        }

        /// <summary>
        /// Finds the inventory location of the device with this tool id; if several match, the
        /// first row is returned.
        /// </summary>
        public WcfLocation GetByDeviceToolId(int toolId)
        {
            var joinClause = "" +
                "\r\n                INNER JOIN Devices AS " + Alias + "_devices ON" +
                "\r\n                    " + Alias + "_devices.ToolId = @toolId" +
                "\r\n                    AND " + Alias + "_devices.InventoryLocationID = " + Alias + ".Id";
            var parameters = new List<DbParameter>()
            {
                GetDbParameter("@toolId", SqlDbType.Int, toolId)
            };
            return Get(GetDbQuery(null, joinClause), parameters).FirstOrDefault();
        }

        /// <summary>
        /// Gets a location associated with the child locationId as it's direct parent.
        /// </summary>
        /// <param name="childLocationId">The Id of the child location to retrieve the parent of.</param>
        /// <returns></returns>
        public WcfLocation GetByChildLocationId(int childLocationId)
        {
            // Depth 1 in the closure table is the direct parent, so this returns the parent, or
            // null for a location without one.
            var joinClause = "INNER JOIN LocationsClosure tree ON tree.Descendant = @childLocationID AND tree.Depth = 1 AND tree.Ancestor = " + Alias + ".Id";
            var parameters = new List<DbParameter>()
            {
                GetDbParameter("@childLocationID", SqlDbType.Int, childLocationId)
            };
            return Get(GetDbQuery(null, joinClause), parameters).FirstOrDefault();
        }

        /// <summary>
        /// Gets a location from its unique id and location ancestor id.
        /// </summary>
        /// <param name="id">The unique id of the required location.</param>
        /// <param name="ancestorLocationId">The location id of the ancestor of the required location.</param>
        /// <returns></returns>
        public WcfLocation GetByIdAndLocationAncestor(int id, int ancestorLocationId)
        {
            // Returns the location only if it is the ancestor itself or lies beneath it, provided
            // the closure table holds a depth 0 self row.
            var joinClause = "INNER JOIN LocationsClosure lc ON lc.Descendant = " + Alias + ".Id";
            var filters = new List<string>
            {
                "lc.Ancestor = @locationId",
                Alias + ".Id = @id"
            };
            var parameters = new List<DbParameter>
            {
                GetDbParameter("@locationId", SqlDbType.Int, ancestorLocationId),
                GetDbParameter("@id", SqlDbType.Int, id)
            };

            return Get(GetDbQuery(filters, joinClause), parameters).FirstOrDefault();
        }

        /// <summary>
        /// Returns a Location by its name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public WcfLocation GetByName(string name)
        {
            var filters = new List<string> { Alias + ".Name = @name" };
            // A null name is searched as an empty string.
            var parameters = new List<DbParameter> { GetDbParameter("@name", SqlDbType.NVarChar, name ?? string.Empty) };
            return Get(GetDbQuery(filters), parameters).FirstOrDefault();
        }

        /// <summary>
        /// Returns a Location by its customerId.
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public WcfLocation GetByCustomerId(string customerId)
        {
            // Blank ids return null without running a query, so they never match locations with
            // empty CustomerId.
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return null;
            }

            var filters = new List<string> { Alias + ".CustomerId = @customerId" };
            var parameters = new List<DbParameter> { GetDbParameter("@customerId", SqlDbType.NVarChar, customerId ?? string.Empty) };
            return Get(GetDbQuery(filters), parameters).FirstOrDefault();
        }

        /// <summary>
        /// Gets a list of locations that have the provided parent location.
        /// </summary>
        /// <param name="parentLocationId"></param>
        /// <returns></returns>
        public List<WcfLocation> FilterByParentLocationId(int parentLocationId)
        {
            // Returns only direct children (depth 1), not deeper descendants.
            var joinClause = "INNER JOIN LocationsClosure tree ON tree.Descendant = " + Alias + ".Id";
            var filters = new List<string> {
                "tree.Depth = 1",
                "tree.Ancestor = " + "@parentLocationId"
            };
            var parameters = new List<DbParameter> {
                GetDbParameter("@parentLocationId", SqlDbType.Int, parentLocationId),
            };

            return Get(GetDbQuery(filters, joinClause), parameters);
        }

        /// <summary>
        /// Gets a list of locations that have the provided ancestor location ordered in the descending order of depth.
        /// </summary>
        /// <param name="ancestorLocationId">The ancestor location to query for children of.</param>
        /// <param name="isDeactivated"></param>
        public List<WcfLocation> FilterByAncestorLocationIdOrderedByDescDepth(int ancestorLocationId, bool? isDeactivated = null)
        {
            var joinClause = "INNER JOIN LocationsClosure tree ON tree.Descendant = " + Alias + ".Id";
            // Depth 0 is excluded so the ancestor itself is left out. Descending depth puts the
            // deepest descendants first, for example depth 3 before depth 1.
            var filters = new List<string> {
                "tree.Depth <> 0",
                "tree.Ancestor = @ancestorLocationId",
            };
            if (isDeactivated != null)
            {
                // The value is written into the SQL as 1 or 0 and is only ever a bool.
                filters.Add(string.Format("{0}.Deactivated = {1}", Alias, isDeactivated.Value ? 1 : 0));
            }
            var parameters = new List<DbParameter> {
                GetDbParameter("@ancestorLocationId", SqlDbType.Int, ancestorLocationId)
            };

            return Get(GetDbQuery(filters, joinClause, "ORDER BY tree.Depth DESC"), parameters);
        }

        public List<WcfLocation> FilterByNotDescendantOfLocationId(int excludedAncestorId, bool includeDeactivatedDescendants)
        {
            // Returns locations outside the subtree. With includeDeactivatedDescendants,
            // deactivated locations inside it are returned too.
            var joinClause = "(" + (includeDeactivatedDescendants ? Alias + ".Deactivated = 1 OR " : string.Empty) + Alias + ".ID NOT IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @excludedAncestorId))";
            var parameters = new List<DbParameter>
            {
                GetDbParameter("@excludedAncestorId", SqlDbType.Int, excludedAncestorId)
            };

            return Get(GetDbQuery(joinClause), parameters);
        }

        #region data extraction

        /// <summary>
        /// Builds a location object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public override WcfLocation ExtractFromDataReader(DbDataReader dr)
        {
            return ExtractFromDataReader(dr, ReadNullableInt(dr, "Id"));
        }

        /// <summary>
        /// Builds a location object using a DbDataReader from the database.
        /// </summary>
        /// <param name="dr">The DbDataReader object to extrac the data from.</param>
        /// <param name="itemId">The id of the location.</param>
        /// <returns></returns>
        public WcfLocation ExtractFromDataReader(DbDataReader dr, int? itemId)
        {
            //make sure the id isn't null
            if (itemId == null) { return null; }
            //use the .net constructor to initialize to MayNotBeNull fields
            return new WcfLocation((LocationTypes)ReadInt(dr, "LocationType"))
            {
                //build and populate our return object
                Id = itemId.Value,
                Deactivated = ReadBoolean(dr, "Deactivated"),
                CustomerId = ReadString(dr, "CustomerId"),
                Name = ReadString(dr, "Name"),
                TemplateId = ReadNullableInt(dr, "TemplateId"),
                Notes = ReadString(dr, "Notes"),
                Tag = ReadString(dr, "Tag"),
                ContactId = ReadNullableInt(dr, "ContactId"),
            };
        }

        #endregion

        private IQueryBuilder GetTagJoinedToLocation()
        {
            var tagAlias = Alias + "_Tag";

            return new BasicQueryBuilder(
                "LEFT JOIN Tags as " + tagAlias + " ON " + tagAlias + ".LocationID = " + Alias + ".ID",
                tagAlias + ".Tag AS " + Alias + "_Tag"
            );
        }

        private IQueryBuilder GetContactIdJoinedToLocation()
        {
            var lcAlias = Alias + "_lc";

            return new BasicQueryBuilder(
                "LEFT JOIN LocationsContacts as " + lcAlias + " ON " + lcAlias + ".LocationID = " + Alias + ".ID",
                lcAlias + ".EmployeeId AS " + Alias + "_ContactId"
            );
        }

        #endregion
    }
}
