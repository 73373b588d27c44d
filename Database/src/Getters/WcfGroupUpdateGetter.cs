/*
 * Loads group update records: each group row, plus its location/profile pairs and employee ids,
 * gathered from two queries. GetJoinedGetters builds the inner group getter and the main query,
 * which left-joins Groups_Locations_Profiles so a group yields one row per location/profile pair.
 * The second query, described by GetMultiQueryJoinedGetter, left-joins Employees_Groups and adds
 * employee ids to items the first pass already built. Table, PrimaryKey, key filters and both
 * extractors read mWcfGroupGetter, so GetJoinedGetters must run before any of them.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfGroupUpdateGetter : AbstractMultiQueryGetter<WcfGroupUpdate>
    {
        protected override string LocalAlias { get; } = "gu";
        /// <summary>
        /// Empty because the selected columns come from the inner group getter and the extra join
        /// builders.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>(0);

        //we're using the WcfGroupGetter as a child in our query
        private WcfGroupGetter mWcfGroupGetter;

        public WcfGroupUpdateGetter(System.Data.Common.DbConnection dbConnection) : base(dbConnection) { }

        public override string Table
        {
            get
            {
                return mWcfGroupGetter.Table;
            }
        }

        /// <summary>
        /// Uses the group getter's alias, not this getter's, so the group getter's column
        /// references resolve against the FROM table.
        /// </summary>
        protected override string TableWithAlias
        {
            get
            {
                return Table + " AS " + mWcfGroupGetter.Alias;
            }
        }

        internal override string PrimaryKey
        {
            get
            {
                return mWcfGroupGetter.PrimaryKey;
            }
        }

        internal override List<Tuple<string, System.Data.Common.DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfGroupGetter.GetPrimaryKeyFilters(key);
        }

        protected override int GetPrimaryKey(WcfGroupUpdate item)
        {
            return item.Group.Id;
        }

        /// <summary>
        /// Assigns mWcfGroupGetter as a side effect; the second query reuses that same instance.
        /// </summary>
        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            //initialize our inner getters
            mWcfGroupGetter = new WcfGroupGetter(mDbConnection, Alias);

            //return the joined getters
            return new List<IQueryBuilder>()
            {
                mWcfGroupGetter,
                new BasicQueryBuilder(
                    "LEFT JOIN Groups_Locations_Profiles ON Groups_Locations_Profiles.GroupId = " + mWcfGroupGetter.Alias + ".ID",
                    "" + //intentionally blank
                    "\r\n                        Groups_Locations_Profiles.LocationId AS " + Alias + "_LocationId," +
                    "\r\n                        Groups_Locations_Profiles.ProfileId AS " + Alias + "_ProfileId"
                )
            };
        }

        protected override List<MultiQuery> GetMultiQueryJoinedGetter()
        {
            return new List<MultiQuery>()
            {
                new MultiQuery()
                {
                    JoinedGetters = new List<IQueryBuilder>()
                    {
                        mWcfGroupGetter,
                        new BasicQueryBuilder(
                            "LEFT JOIN Employees_Groups ON Employees_Groups.GroupId = " + mWcfGroupGetter.Alias + ".ID",
                            "Employees_Groups.EmployeeId AS " + Alias + "_EmployeeId"
                        )
                    },
                    Extractor = x => ExtractFromDataReader_Employees(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = null
                }
            };
        }

        /// <summary>
        /// Both filters are optional; with neither set, only offset and limit narrow the result.
        /// </summary>
        public List<WcfGroupUpdate> FilterBy(int offset, int limit, out int count, bool? deactivated = null, int? homeLocationId = null)
        {
            var joinClause = string.Empty;
            var filters = new List<string>();
            var parameters = new List<System.Data.Common.DbParameter>();
            if (homeLocationId != null)
            {
                // The closure join keeps groups whose home location is a descendant of
                // homeLocationId in the location tree.
                joinClause += "INNER JOIN LocationsClosure lc ON lc.Descendant = " + mWcfGroupGetter.Alias + ".HomeLocationId ";
                filters.Add("lc.Ancestor = @homeLocationId");
                parameters.Add(GetDbParameter("@homeLocationId", System.Data.SqlDbType.Int, homeLocationId ?? ToolControlSystem.EventLog.EventLog.ROOT_LOCATION_ID));
            }

            if (deactivated != null)
            {
                filters.Add(mWcfGroupGetter.Alias + ".Deactivated = @deactivated");
                parameters.Add(GetDbParameter("@deactivated", System.Data.SqlDbType.Bit, deactivated));
            }

            var items = GetAll(offset, limit, out count, null, filters, joinClause, parameters);

            return items;
        }

        #region data extraction

        protected override bool SingleItemRequiresMutipleReads
        {
            get
            {
                return true;
            }
        }

        public override WcfGroupUpdate ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Consecutive rows with the same group id merge into one item. For example, rows
        /// (g1,L1,P1), (g1,L2,P2), (g2,no location) produce g1 with two relations and g2 with an
        /// empty list. If a group id reappears after a different group, a second item is added for
        /// it.
        /// </summary>
        public override WcfGroupUpdate ExtractFromDataReader(System.Data.Common.DbDataReader dr, List<WcfGroupUpdate> items, WcfGroupUpdate lastItem)
        {

            //use the base getter to build our underlying objects
            var groupId = mWcfGroupGetter.ExtractIdFromDataReader(dr);
            // Rows with no group id produce nothing.
            if (groupId == null) { return null; }
            WcfGroupUpdate item;
            if (lastItem == null || lastItem.Group.Id != groupId)
            {
                item = new WcfGroupUpdate()
                {
                    Group = mWcfGroupGetter.ExtractFromDataReader(dr, groupId.Value),
                    Employees = new List<int>(),
                    LocationProfiles = new List<WcfProfileRelation>(),
                };
                items.Add(item);
            }
            else
            {
                item = lastItem;
            }

            //extract our joined data
            var locationId = ReadNullableInt(dr, "LocationId");
            // A null location means the left join found no pair for this group, so nothing is
            // added.
            if (locationId != null)
            {
                item.LocationProfiles.Add(new WcfProfileRelation()
                {
                    TargetID = locationId.Value,
                    ProfileID = ReadInt(dr, "ProfileId")
                });
            }

            return item;
        }

        /// <summary>
        /// Runs over the employee query's rows and only extends items the first pass created.
        /// </summary>
        public WcfGroupUpdate ExtractFromDataReader_Employees(System.Data.Common.DbDataReader dr, IDictionary<int, WcfGroupUpdate> itemDictionary, WcfGroupUpdate lastItem)
        {
            //use the base getter to build our underlying objects
            var groupId = mWcfGroupGetter.ExtractIdFromDataReader(dr);
            if (groupId == null) { return null; }
            WcfGroupUpdate item;
            if (lastItem == null || lastItem.Group.Id != groupId)
            {
                // Every group id in this result must already be a key in the dictionary; an
                // indexer lookup on a missing key throws KeyNotFoundException.
                item = itemDictionary[groupId.Value];
            }
            else
            {
                item = lastItem;
            }

            //extract our joined data
            var employeeId = ReadNullableInt(dr, "EmployeeId");
            // A null employee id comes from a group with no employees, so that group's Employees
            // list stays empty.
            if (employeeId != null)
            {
                item.Employees.Add(employeeId.Value);
            }

            return item;
        }

        #endregion
    }
}
