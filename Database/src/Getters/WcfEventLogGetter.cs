/*
 * Reads EventLog rows into WcfEventLog objects through several filtered queries. FilterBy collects
 * SQL condition strings, parameters and extra joins, then passes them with a paged GetAll call to
 * ExtendedFilteringWrapper. An extended filter rooted at "employee" lazily joins an employee
 * getter and registers a cleanup action that removes that join again. Location filters use
 * LocationsClosure ancestor/descendant pairs across six location columns. A subclass joins
 * IssuedTools and swaps ToolId for a LoggingToolID when one exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfEventLogGetter : AbstractGetter<WcfEventLog>
    {
        #region Setup

        /// <summary>
        /// Null until an "employee" extended filter needs the join; IncludeEmployeeGetterJoin sets
        /// and clears it.
        /// </summary>
        private WcfEmployeeGetter mWcfEmployeeGetter;

        /// <summary>
        /// These columns are the ones ExtractFromDataReader reads back by name.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "EventTime",
            "ActionId",
            "ToolID",
            "Drawer",
            "RoiID",
            "LocationSourceID",
            "LocationDestID",
            "LocationGenericID",
            "WorkOrder",
            "ParentAffEmpID",
            "ParentSourceID",
            "ParentDestID",
            "ParentGroupID",
            "EmployeeId",
            "AffectedEmployeeId",
            "GroupID",
            "Quantity",
            "DataType",
            "DataIdWas",
            "DataIdIs",
            "Data",
            "SessionID",
            "ProcessID",
            "DeviceID"
        };

        public WcfEventLogGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) {}

        #endregion Setup

        #region Getter Specifics

        public override string Table
        {
            get { return "EventLog";}
        }

        protected override string LocalAlias
        {
            get { return "el"; }
        }

        /// <summary>
        /// Joins the employee on its ID equal to this event's EmployeeId and returns an action that
        /// undoes the join. When the join is already present it returns null, so only the first
        /// caller's cleanup removes it.
        /// </summary>
        private Action IncludeEmployeeGetterJoin()
        {
            if (mWcfEmployeeGetter == null)
            {
                mWcfEmployeeGetter = new WcfEmployeeGetter(mDbConnection, Alias, "ID = " + Alias + ".EmployeeId");
                JoinedGetters.Add(mWcfEmployeeGetter);
                return () =>
                {
                    if (mWcfEmployeeGetter != null)
                    {
                        JoinedGetters.Remove(mWcfEmployeeGetter);
                        mWcfEmployeeGetter = null;
                    }
                };
            }
            return null;
        }

        /// <summary>
        /// For "employee" the remaining path is handed to the employee getter after the join is
        /// ensured. Any other root returns null, meaning this getter has no handler for it.
        /// </summary>
        internal override Action GetExtendedFilteringHandler(string parameterRoot, List<string> parameterResidualPath, string filterValue, List<string> filters, List<DbParameter> parameters, List<string> additionalJoins, List<Action> cleanupTasks)
        {
            switch (parameterRoot)
            {
            case "employee":
                cleanupTasks.Add(IncludeEmployeeGetterJoin());
                return mWcfEmployeeGetter.GetExtendedFilteringHandler(parameterResidualPath, filterValue, filters, parameters, additionalJoins, cleanupTasks);
            default:
                return null;
            }
        }

        #endregion Getter Specifics

        #region Utility

        public List<WcfEventLog> FilterByEventTime(DateTime start, DateTime end)
        {
            // SQL DATETIME cannot hold values before SqlDateTime.MinValue. An end before it cannot
            // match anything, so an empty list is returned without querying, while an earlier
            // start is clamped up to that minimum. Both bounds are inclusive.
            if (end < SqlDateTime.MinValue.Value)
                return new List<WcfEventLog>();
            if (start < SqlDateTime.MinValue.Value)
                start = SqlDateTime.MinValue.Value;

            var filters = new List<string>
                          {
                              Alias + ".EventTime >= @startTime",
                              Alias + ".EventTime <= @endTime"
                          };

            var parameters = new List<DbParameter>
                             {
                                 DalFactory.GetDbParameter("@startTime", SqlDbType.DateTime, start),
                                 DalFactory.GetDbParameter("@endTime", SqlDbType.DateTime, end)
                             };

            return Get(GetDbQuery(filters), parameters);
        }

        /// <summary>
        /// The optional arguments each add one condition, all ANDed together. A null argument adds
        /// no condition.
        /// </summary>
        public List<WcfEventLog> FilterBy(int offset, int limit, out int count, List<int> actions = null, int? startId = null, int? endId = null,
                                          DateTime? startDate = null, DateTime? endDate = null, int? locationId = null, int? employeeId = null, string workOrder_search = null,
                                          List<KeyValuePair<string, string>> extendedFiltering = null)
        {
            var additionalJoins = new List<string>();
            var filters = new List<string>();
            var parameters = new List<DbParameter>();

            if (actions?.Count > 0)
            {
                // The action ids are integers written directly into the SQL list rather than
                // passed as parameters.
                filters.Add(Alias + ".ActionId IN (" + string.Join(", ", actions) + ")");
            }

            if (startId != null)
            {
                // Both id bounds are inclusive.
                filters.Add(Alias + ".ID >= @startId");
                parameters.Add(DalFactory.GetDbParameter("@startId", SqlDbType.Int, startId));
            }

            if (endId != null)
            {
                filters.Add(Alias + ".ID <= @endId");
                parameters.Add(DalFactory.GetDbParameter("@endId", SqlDbType.Int, endId));
            }

            if (startDate != null)
            {
                // Clamped for the same SQL DATETIME range reason as in FilterByEventTime.
                if (startDate < SqlDateTime.MinValue.Value)
                    startDate = SqlDateTime.MinValue.Value;
                filters.Add(Alias + ".EventTime >= @startTime");
                parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.DateTime, startDate));
            }
            if (endDate != null)
            {
                // No row can fall before an end this early, so the method returns at once. The out
                // count must still be set to 0 first.
                if (endDate < SqlDateTime.MinValue.Value)
                {
                    count = 0;
                    return new List<WcfEventLog>();
                }
                filters.Add(Alias + ".EventTime <= @endTime");
                parameters.Add(DalFactory.GetDbParameter("@endTime", SqlDbType.DateTime, endDate));
            }

            // populate treeLX tables for location if filtering is needed
            if (locationId.HasValue && locationId != EventLog.ROOT_LOCATION_ID) // exclude filtering:  Search if Location == Root
            {
                // There is one LEFT JOIN per location column, and each joined row exists only when
                // that column's value is a descendant of @locationId. For example, with locationId
                // 10 and a row whose ParentDestID lies under 10, treePd.Ancestor is non-null, so
                // the OR condition below keeps the row. The root location skips all of this, so
                // every row passes.
                additionalJoins.Add(@"
                    LEFT JOIN LocationsClosure AS treeLs ON treeLs.Ancestor = @locationId AND treeLs.Descendant = " + Alias + @".LocationSourceID
                    LEFT JOIN LocationsClosure AS treePae ON treePae.Ancestor = @locationId AND treePae.Descendant = " + Alias + @".ParentAffEmpID
                    LEFT JOIN LocationsClosure AS treePs ON treePs.Ancestor = @locationId AND treePs.Descendant = " + Alias + @".ParentSourceID
                    LEFT JOIN LocationsClosure AS treePd ON treePd.Ancestor = @locationId AND treePd.Descendant = " + Alias + @".ParentDestID
                    LEFT JOIN LocationsClosure AS treePg ON treePg.Ancestor = @locationId AND treePg.Descendant = " + Alias + @".ParentGroupID
                    LEFT JOIN LocationsClosure AS treeLd ON treeLd.Ancestor = @locationId AND treeLd.Descendant = " + Alias + @".LocationDestID
                    ");
                // dynamically build filter condition
                filters.Add(@"(
	                treeLs.Ancestor IS NOT NULL
	                OR treePae.Ancestor IS NOT NULL
	                OR treePs.Ancestor IS NOT NULL
	                OR treePd.Ancestor IS NOT NULL
	                OR treePg.Ancestor IS NOT NULL
	                OR treeLd.Ancestor IS NOT NULL
	                )");
                // declare what @locationId will represent
                parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
            }

            if (employeeId != null)
            {
                // This matches the acting EmployeeId, not AffectedEmployeeId.
                filters.Add(Alias + ".EmployeeId = @employeeId");
                parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
            }

            if (!string.IsNullOrEmpty(workOrder_search))
            {
                // The value is passed to LIKE unchanged, so callers must supply any wildcards
                // themselves; without them this is an exact match.
                filters.Add(Alias + ".WorkOrder LIKE @workOrder_search");
                parameters.Add(DalFactory.GetDbParameter("@workOrder_search", SqlDbType.NVarChar, workOrder_search));
            }

            // The wrapper applies the extended filters to the same lists before GetAll runs, and
            // returns the page in Item1 and the total count in Item2.
            var result = ExtendedFilteringWrapper(extendedFiltering, () => GetAll(offset, limit, additionalJoins, filters: filters, parameters: parameters), filters, parameters, additionalJoins);
            count = result.Item2;
            return result.Item1;
        }

        /// <summary>
        /// The events of the given actions at the location or under it (any location column, as in
        /// FilterBy), newest first. Not paged, so both engines run it.
        /// </summary>
        public List<WcfEventLog> FilterByActionsAtLocation(List<int> actions, int locationId)
        {
            // Each action gets its own parameter. For example, actions [3, 7] give "IN (@action0,
            // @action1)" with values 3 and 7.
            var filters = new List<string> { Alias + ".ActionId IN (" + string.Join(", ", actions.Select((a, i) => "@action" + i)) + ")" };
            var parameters = actions.Select((a, i) => DalFactory.GetDbParameter("@action" + i, SqlDbType.Int, a)).ToList();
            if (locationId != EventLog.ROOT_LOCATION_ID)
            {
                var columns = new[] { "LocationSourceID", "ParentAffEmpID", "ParentSourceID", "ParentDestID", "ParentGroupID", "LocationDestID" }.Select(c => Alias + "." + c);
                // A single EXISTS subquery checks all six location columns at once instead of six
                // joins, so each event is returned at most once.
                filters.Add("EXISTS (SELECT 1 FROM LocationsClosure tree WHERE tree.Ancestor = @locationId AND tree.Descendant IN (" + string.Join(", ", columns) + "))");
                parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
            }
            return Get(GetDbQuery(filters, null, "ORDER BY " + Alias + ".EventTime DESC"), parameters);
        }

        /// <summary>
        /// A null ID means no event row was present, for example when this getter is left-joined
        /// from another table. ActionId and DataType are read as non-null ints and cast to their
        /// enums.
        /// </summary>
        public override WcfEventLog ExtractFromDataReader(DbDataReader dr)
        {
            var id = ReadNullableInt(dr, "ID");
            if (id == null)
                return null;

            // WARNING: If any other properties are added in this function a corresponding method will need to be added to every getter that uses ExtractFromDataReader._BASE
            return new WcfEventLog
            {
                ID = id.Value,
                EventTime = ReadDateTime(dr, "EventTime"),
                Action = (LogActions)ReadInt(dr, "ActionId"),
                ToolId = ReadNullableInt(dr, "ToolID"),
                Drawer = ReadNullableInt(dr, "Drawer"),
                RoiID = ReadNullableInt(dr, "RoiID"),
                LocationSourceID = ReadNullableInt(dr, "LocationSourceID"),
                LocationDestID = ReadNullableInt(dr, "LocationDestID"),
                LocationGenericID = ReadNullableInt(dr, "LocationGenericID"),
                WorkOrder = ReadString(dr, "WorkOrder"),
                ParentAffEmpID = ReadNullableInt(dr, "ParentAffEmpID"),
                ParentSourceID = ReadNullableInt(dr, "ParentSourceID"),
                ParentDestID = ReadNullableInt(dr, "ParentDestID"),
                ParentGroupID = ReadNullableInt(dr, "ParentGroupID"),
                EmployeeId = ReadNullableInt(dr, "EmployeeId"),
                AffectedEmployeeId = ReadNullableInt(dr, "AffectedEmployeeId"),
                GroupID = ReadNullableInt(dr, "GroupID"),
                Quantity = ReadNullableDecimal(dr, "Quantity"),
                DataType = (EventLogDataTypes)ReadInt(dr, "DataType"),
                DataIDWas = ReadNullableInt(dr, "DataIdWas"),
                DataIDIs = ReadNullableInt(dr, "DataIdIs"),
                Data = ReadString(dr, "Data"),
                SessionID = ReadNullableInt(dr, "SessionID"),
                ProcessID = ReadNullableInt(dr, "ProcessID"),
                DeviceID = ReadNullableInt(dr, "DeviceID")
            };
        }

        #endregion Utility
    }

    public class WcfEventLogGetter_LoggingToolId : WcfEventLogGetter
    {
        public WcfEventLogGetter_LoggingToolId(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }

        protected override string LocalAlias
        {
            get { return "ellt"; }
        }

        /// <summary>
        /// Replaces the joined getters with only the IssuedTools join that supplies LoggingToolID.
        /// </summary>
        protected override List<IQueryBuilder> GetJoinedGetters()
        {
            return new List<IQueryBuilder>
            {
                new BasicQueryBuilder(@"LEFT JOIN IssuedTools ON IssuedTools.ToolID = " + Alias + @".ToolID",
                                      @"IssuedTools.LoggingToolID AS " + Alias + @"_LoggingToolID")
            };
        }

        public override WcfEventLog ExtractFromDataReader(DbDataReader dr)
        {
            var obj = base.ExtractFromDataReader(dr);

            // ToolId is replaced only when the event has a tool and IssuedTools gives a
            // LoggingToolID. For example, ToolId 12 with LoggingToolID 40 becomes 40, and with a
            // null LoggingToolID it stays 12.
            if (obj?.ToolId != null)
            {
                // If LoggingToolID is not null replace original tool id
                var loggingToolId = ReadNullableInt(dr, "LoggingToolID");
                if (loggingToolId != null)
                    obj.ToolId = loggingToolId;
            }

            return obj;
        }
    }
}
