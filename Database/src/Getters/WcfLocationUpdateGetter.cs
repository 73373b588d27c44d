/*
 * Loads locations together with their configuration, direct parent, audit type ids and employee
 * and group profile assignments, building one WcfLocationUpdate per location. The main query joins
 * location, configuration, the depth-1 closure row and audit types. ExtractFromDataReader folds
 * consecutive rows of one location into a single item. Two further MultiQuery reads join the
 * employee and group profile tables and append to items already created, found by location Id.
 * Most members delegate to the WcfLocationGetter created in GetJoinedGetters, so that method must
 * run before they are used.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfLocationUpdateGetter : AbstractMultiQueryGetter<WcfLocationUpdate>
    {
        /// <summary>
        /// Created in GetJoinedGetters and used by every extractor and by the table and key
        /// members; it is null until then, so those members would throw if called earlier.
        /// </summary>
        WcfLocationGetter mWcfLocationGetter;
        WcfConfigGetter mWcfConfigurationGetter;
        protected override string LocalAlias { get; } = "lu";
        /// <summary>
        /// Empty because this getter selects no columns of its own; every column comes from the
        /// joined builders.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>(0);
        public WcfLocationUpdateGetter(DbConnection dbConnection)
            : base(dbConnection, null)
        {
        }
        /// <summary>
        /// Table, primary key and key filters are all taken from the location getter, so the query
        /// is rooted on the location table.
        /// </summary>
        public override string Table => mWcfLocationGetter.Table;

        /// <summary>
        /// Uses the location getter's Alias rather than this getter's, so the join conditions
        /// written against mWcfLocationGetter.Alias resolve against this table.
        /// </summary>
        protected override string TableWithAlias => Table + " AS " + mWcfLocationGetter.Alias;

        internal override string PrimaryKey => mWcfLocationGetter.PrimaryKey;
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(int key)
        {
            return mWcfLocationGetter.GetPrimaryKeyFilters(key);
        }
        /// <summary>
        /// Keyed by the location Id, the same value the profile extractors use to index
        /// itemDictionary.
        /// </summary>
        protected override int GetPrimaryKey(WcfLocationUpdate item)
        {
            return item.Location.Id;
        }

        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            mWcfLocationGetter = new WcfLocationGetter(mDbConnection, Alias);
            // The configuration is matched on LocationID equal to the location's Id; when none is
            // found, the extractor substitutes a config with Delete set.
            mWcfConfigurationGetter = new WcfConfigGetter(mDbConnection, Alias, $"LocationID = {mWcfLocationGetter.Alias}.Id");
            // Depth = 1 in the closure table picks the immediate ancestor, read back as ParentId;
            // a location without one gets null through the LEFT JOIN. The audit type join adds one
            // row per audit type, so a location with three audit types arrives as three rows.
            return new List<IQueryBuilder>()
            {
                mWcfLocationGetter,
                mWcfConfigurationGetter,
                new BasicQueryBuilder($"LEFT JOIN LocationsClosure tree ON tree.Descendant = {mWcfLocationGetter.Alias}.Id AND tree.Depth = 1", $"tree.Ancestor AS {Alias}_ParentId"),
                new BasicQueryBuilder($"LEFT JOIN AuditTypes_Locations ON AuditTypes_Locations.LocationID = {mWcfLocationGetter.Alias}.Id", "AuditTypes_Locations.AuditTypeID AS " + Alias + "_AuditTypeId"),
            };
        }

        /// <summary>
        /// Two extra reads, each joining the location to one profile table; their extractors only
        /// add to items that the main read created.
        /// </summary>
        protected override List<MultiQuery> GetMultiQueryJoinedGetter()
        {
            return new List<MultiQuery> {
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder>
                    {
                        mWcfLocationGetter,
                        new BasicQueryBuilder(
                            $"LEFT JOIN Employees_Locations_Profiles elp ON elp.LocationId = {mWcfLocationGetter.Alias}.Id",
                            $@"
                                elp.EmployeeId as {Alias}_EmployeeId,
                                elp.ProfileId as {Alias}_ProfileId"),
                    },
                    Extractor = x => ExtractFromDataReader_EmployeeProfiles(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = null,
                },
                new MultiQuery
                {
                    JoinedGetters = new List<IQueryBuilder>
                    {
                        mWcfLocationGetter,
                        new BasicQueryBuilder(
                            $"LEFT JOIN Groups_Locations_Profiles glp ON glp.LocationId = {mWcfLocationGetter.Alias}.Id",
                            $@"
                                glp.GroupId as {Alias}_GroupId,
                                glp.ProfileId as {Alias}_ProfileId"),
                    },
                    Extractor = x => ExtractFromDataReader_GroupProfiles(x.Item1, x.Item2, x.Item3),
                    OrderByOverride = null,
                },
            };
        }

        /// <summary>
        /// One WcfLocationUpdate spans several rows, one per audit type, so rows must be
        /// accumulated rather than mapped one to one.
        /// </summary>
        protected override bool SingleItemRequiresMutipleReads { get => true; }

        public override WcfLocationUpdate ExtractFromDataReader(DbDataReader dr)
        {
            // Single-row extraction cannot merge the rows of one location, so only the list-based
            // overload is supported.
            throw new NotSupportedException();
        }

        public override WcfLocationUpdate ExtractFromDataReader(DbDataReader dr, List<WcfLocationUpdate> items, WcfLocationUpdate lastItem)
        {
            var id = mWcfLocationGetter.ExtractIdFromDataReader(dr);
            // A row without a location Id yields null and adds nothing.
            if (!id.HasValue)
            {
                return null;
            }

            WcfLocationUpdate currentItem;
            // A new item starts whenever the Id differs from the previous row's. This assumes the
            // rows of one location are adjacent; a location seen again after another location
            // would be added a second time.
            if (lastItem == null || lastItem.Location.Id != id)
            {
                // Example: rows (5, audit 2), (5, audit 7), (6, null) give item 5 with
                // AuditTypeIds [2, 7] and item 6 with an empty list.
                currentItem = new WcfLocationUpdate()
                {
                    Location = mWcfLocationGetter.ExtractFromDataReader(dr, id),
                    Configuration = mWcfConfigurationGetter.ExtractFromDataReader(dr) ?? new WcfConfig { Delete = true },
                    ParentId = ReadNullableInt(dr, "ParentId"),
                    AuditTypeIds = new List<int>(),
                    EmployeeProfiles = new List<WcfProfileRelation>(),
                    GroupProfiles = new List<WcfProfileRelation>(),
                };

                // Added only when created; later rows of the same location change this same
                // instance.
                items.Add(currentItem);
            }
            else
            {
                currentItem = lastItem;
            }

            var auditTypeId = ReadNullableInt(dr, "AuditTypeId");
            // A null value from the LEFT JOIN means the location has no audit types.
            if (auditTypeId.HasValue)
            {
                currentItem.AuditTypeIds.Add(auditTypeId.Value);
            }

            return currentItem;
        }

        /// <summary>
        /// Appends employee profile rows to the location that the main read already built.
        /// </summary>
        public WcfLocationUpdate ExtractFromDataReader_EmployeeProfiles(DbDataReader dr, IDictionary<int, WcfLocationUpdate> itemDictionary, WcfLocationUpdate lastItem)
        {
            var id = mWcfLocationGetter.ExtractIdFromDataReader(dr);
            if (!id.HasValue)
            {
                return null;
            }

            WcfLocationUpdate currentItem;
            if (lastItem == null || lastItem.Location.Id != id)
            {
                // Indexing throws KeyNotFoundException if the main read produced no item for this
                // Id.
                currentItem = itemDictionary[id.Value];
            }
            else
            {
                currentItem = lastItem;
            }

            var employeeId = ReadNullableInt(dr, "EmployeeId");
            // A location without employee assignments gives one row with a null EmployeeId, which
            // is skipped; ProfileId is read as a required int only when an employee is present.
            if (employeeId.HasValue)
            {
                currentItem.EmployeeProfiles.Add(new WcfProfileRelation
                {
                    TargetID = employeeId.Value,
                    ProfileID = ReadInt(dr, "ProfileId"),
                });
            }

            return currentItem;
        }

        /// <summary>
        /// Same scheme as the employee variant, applied to the group profile join.
        /// </summary>
        public WcfLocationUpdate ExtractFromDataReader_GroupProfiles(DbDataReader dr, IDictionary<int, WcfLocationUpdate> itemDictionary, WcfLocationUpdate lastItem)
        {
            var id = mWcfLocationGetter.ExtractIdFromDataReader(dr);
            if (!id.HasValue)
            {
                return null;
            }

            WcfLocationUpdate currentItem;
            if (lastItem == null || lastItem.Location.Id != id)
            {
                currentItem = itemDictionary[id.Value];
            }
            else
            {
                currentItem = lastItem;
            }

            var groupId = ReadNullableInt(dr, "GroupId");
            // A null GroupId from the LEFT JOIN means the location has no group assignments.
            if (groupId.HasValue)
            {
                currentItem.GroupProfiles.Add(new WcfProfileRelation
                {
                    TargetID = groupId.Value,
                    ProfileID = ReadInt(dr, "ProfileId"),
                });
            }

            return currentItem;
        }
    }
}
