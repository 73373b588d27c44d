/*
 * Loads locations together with their parent id, direct child ids, employee-profile relations and
 * group-profile relations. The main query joins LocationsClosure twice at depth 1, once for the
 * parent and once for the children. This gives one row per child, and ExtractFromDataReader merges
 * consecutive rows of a location into one item. Two extra queries, one for employee profiles and
 * one for group profiles, add rows to those items through the base class's dictionary. FilterBy's
 * filters reach all three queries. Key, id and table lookups go to the wrapped location getter.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using Database.DataObjects;
using System;
using Common;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class LocationWithRelationshipInfoGetter : AbstractMultiQueryGetter<LocationWithRelationshipInfo>
    {
        /// <summary>
        /// Created in GetJoinedGetters and shared by the main query and both extra queries.
        /// GetMultiQueryJoinedGetter reads it, so GetJoinedGetters must run first.
        /// </summary>
        private WcfLocationGetter mWcfLocationGetter;

        protected override string LocalAlias { get; } = "lwr";
        /// <summary>
        /// Empty because all selected columns come from the joined builders.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>();

        public LocationWithRelationshipInfoGetter(DbConnection dbConnection)
            : base(dbConnection) { }

        public override string Table => mWcfLocationGetter.Table;

        /// <summary>
        /// Uses the location getter's alias, so every join and filter here refers to
        /// mWcfLocationGetter.Alias.
        /// </summary>
        protected override string TableWithAlias => Table + " AS " + mWcfLocationGetter.Alias;

        internal override string PrimaryKey => mWcfLocationGetter.PrimaryKey;

        /// <summary>
        /// Adding the child id as a tie-breaker sorts a location's child rows by child id.
        /// </summary>
        protected override string OrderBy => base.OrderBy + ", " + Alias + "_ChildId";

        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfLocationGetter.GetPrimaryKeyFilters(key);
        }

        /// <summary>
        /// Key of the dictionary that the profile extractors look items up in.
        /// </summary>
        protected override int GetPrimaryKey(LocationWithRelationshipInfo item) => item.Location.Id;

        public override int GetMaxId()
        {
            return mWcfLocationGetter.GetMaxId();
        }

        public override int GetNextAvailableLocalId()
        {
            return mWcfLocationGetter.GetNextAvailableLocalId();
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            // Built with this getter's Alias as its inherited alias.
            mWcfLocationGetter = new WcfLocationGetter(mDbConnection, Alias);

            // Depth = 1 limits the closure to direct links. A location with three children yields
            // three rows that share one parent id; a location with no children yields one row with
            // a null child id.
            return new List<IQueryBuilder>
            {
                mWcfLocationGetter,
                new BasicQueryBuilder(
                    joinToParent: $"LEFT JOIN LocationsClosure tree_prnt ON tree_prnt.Descendant = {mWcfLocationGetter.Alias}.Id AND tree_prnt.Depth = 1",
                    selects: $"tree_prnt.Ancestor AS {Alias}_ParentId"
                ),
                new BasicQueryBuilder(
                    joinToParent: $"LEFT JOIN LocationsClosure tree_chld ON tree_chld.Ancestor = {mWcfLocationGetter.Alias}.Id AND tree_chld.Depth = 1",
                    selects: $"tree_chld.Descendant AS {Alias}_ChildId"
                )
            };
        }

        /// <summary>
        /// Each extra query reuses the location getter so its rows carry the location id. It orders
        /// by base.OrderBy because these queries select no ChildId column to sort on.
        /// </summary>
        protected override List<MultiQuery> GetMultiQueryJoinedGetter()
        {
            return new List<MultiQuery>
            {
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder>
                    {
                        mWcfLocationGetter,
                        new BasicQueryBuilder(
                            joinToParent: $@"LEFT JOIN Employees_Locations_Profiles elp ON elp.LocationId = {mWcfLocationGetter.Alias}.Id",
                            selects: $@"
                                elp.EmployeeId as {Alias}_EmployeeId,
                                elp.ProfileId as {Alias}_ProfileId")
                    },
                    Extractor = x => ExtractFromDataReader_EmployeeProfiles(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = base.OrderBy
                },
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder>
                    {
                        mWcfLocationGetter,
                        new BasicQueryBuilder(
                            joinToParent: $@"LEFT JOIN Groups_Locations_Profiles glp ON glp.LocationId = {mWcfLocationGetter.Alias}.Id",
                            selects: $@"
                                glp.GroupId as {Alias}_GroupId,
                                glp.ProfileId as {Alias}_ProfileId")
                    },
                    Extractor = x => ExtractFromDataReader_GroupProfiles(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = base.OrderBy
                },
            };
        }

        /// <summary>
        /// Each filter is added only when its argument is non-null. The filters and the tree join
        /// go through GetAll into the main query and both profile queries, so all three cover the
        /// same locations.
        /// </summary>
        public List<LocationWithRelationshipInfo> FilterBy(int offset, int limit, out int count, bool? deactivated = null, string customerId = null, int? templateId = null, int? locationType = null, int? locationId = null)
        {
            string additionalJoins = string.Empty;
            var filters = new List<string>();
            var parameters = new List<DbParameter>();

            if (deactivated != null)
            {
                filters.Add($"{mWcfLocationGetter.Alias}.Deactivated = @deactivated");
                parameters.Add(DalFactory.GetDbParameter("@deactivated", SqlDbType.Bit, deactivated));
            }

            if (customerId != null)
            {
                filters.Add($"{mWcfLocationGetter.Alias}.CustomerID = @customerId");
                parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));
            }

            if (templateId != null)
            {
                filters.Add($"{mWcfLocationGetter.Alias}.TemplateID = @templateId");
                parameters.Add(DalFactory.GetDbParameter("@templateId", SqlDbType.Int, templateId));
            }

            if (locationType != null)
            {
                filters.Add($"{mWcfLocationGetter.Alias}.LocationType = @locationType");
                parameters.Add(DalFactory.GetDbParameter("@locationType", SqlDbType.Int, locationType));
            }

            // Passing the root location id adds no tree filter, which gives the same result as
            // passing no location.
            if (locationId != null && locationId != EventLog.ROOT_LOCATION_ID)
            {
                additionalJoins += $"LEFT JOIN LocationsClosure AS tree ON tree.Descendant = {mWcfLocationGetter.Alias}.ID";
                filters.Add("tree.Ancestor = @locationId");
                parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
            }

            // A null order override keeps each query's own order-by.
            return GetAll(offset, limit, out count, null, filters, additionalJoins, parameters);
        }

        /// <summary>
        /// A single location can span several rows of the main result set, one per child.
        /// </summary>
        protected override bool SingleItemRequiresMutipleReads => true;

        /// <summary>
        /// Only the overload that takes the item list is supported here.
        /// </summary>
        public override LocationWithRelationshipInfo ExtractFromDataReader(DbDataReader dr)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rows of one location must be adjacent, or a second item with the same id is added and
        /// building the dictionary later throws. For rows (5, child 7), (5, child 9), (6, no
        /// child), the result is item 5 with children [7, 9] and item 6 with no children.
        /// </summary>
        public override LocationWithRelationshipInfo ExtractFromDataReader(DbDataReader dr, List<LocationWithRelationshipInfo> items, LocationWithRelationshipInfo lastItem)
        {
            var id = mWcfLocationGetter.ExtractIdFromDataReader(dr);
            // A row with no location id adds nothing and returns null.
            if (id == null)
                return null;

            LocationWithRelationshipInfo item;
            if (lastItem == null || lastItem.Location.Id != id)
            {
                // Parent id is read only from the first row of a location, since every row of that
                // location carries the same parent.
                item = new LocationWithRelationshipInfo(
                    location: mWcfLocationGetter.ExtractFromDataReader(dr, id.Value),
                    parentId: ReadNullableInt(dr, "ParentId"),
                    childIds: new List<int>(),
                    employeeProfiles: new List<WcfProfileRelation>(),
                    groupProfiles: new List<WcfProfileRelation>()
                );
                items.Add(item);
            }
            else
            {
                item = lastItem;
            }

            var childId = ReadNullableInt(dr, "ChildId");
            if (childId != null)
            {
                item.ChildIds.Add(childId.Value);
            }

            return item;
        }

        public LocationWithRelationshipInfo ExtractFromDataReader_EmployeeProfiles(DbDataReader dr, IDictionary<int, LocationWithRelationshipInfo> itemDictionary, LocationWithRelationshipInfo lastItem)
        {
            var id = mWcfLocationGetter.ExtractIdFromDataReader(dr);
            if (id == null)
                return null;

            LocationWithRelationshipInfo item;
            if (lastItem == null || lastItem.Location.Id != id)
            {
                // The indexer throws if the location is missing from the main result. The shared
                // filters and paging are what keep both result sets on the same locations.
                item = itemDictionary[id.Value];
            }
            else
            {
                item = lastItem;
            }

            // A null employee id means the join found no relation; the item is still returned so
            // the next row can reuse it.
            var employeeId = ReadNullableInt(dr, "EmployeeId");
            if (employeeId != null)
            {
                item.EmployeeProfiles.Add(
                    new WcfProfileRelation { TargetID = employeeId.Value, ProfileID = ReadInt(dr, "ProfileId") }
                );
            }

            return item;
        }

        public LocationWithRelationshipInfo ExtractFromDataReader_GroupProfiles(DbDataReader dr, IDictionary<int, LocationWithRelationshipInfo> itemDictionary, LocationWithRelationshipInfo lastItem)
        {
            var id = mWcfLocationGetter.ExtractIdFromDataReader(dr);
            if (id == null)
                return null;

            LocationWithRelationshipInfo item;
            if (lastItem == null || lastItem.Location.Id != id)
            {
                // Same dictionary lookup as for employee profiles, with the same requirement that
                // the location was read by the main query.
                item = itemDictionary[id.Value];
            }
            else
            {
                item = lastItem;
            }

            // A null group id means the location has no group relation on this row.
            var groupId = ReadNullableInt(dr, "GroupId");
            if (groupId != null)
            {
                item.GroupProfiles.Add(
                    new WcfProfileRelation { TargetID = groupId.Value, ProfileID = ReadInt(dr, "ProfileId") }
                );
            }

            return item;
        }
    }
}
