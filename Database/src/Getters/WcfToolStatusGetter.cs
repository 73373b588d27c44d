/*
 * Reads ToolStatus rows, keyed by the pair of tool id and status id, into WcfToolStatus objects.
 * Each filter method builds a WHERE fragment and a parameter list, optionally with a join clause,
 * and hands them to the base class's GetDbQuery and Get. When another getter is passed, it shares
 * this getter's Alias so that joined column names stay unique. ExtractFromDataReader maps one row
 * and treats a missing ToolID as no status, which happens when this table is outer-joined and
 * nothing matched.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters {
    public class WcfToolStatusGetter : AbstractGetter<WcfToolStatus, (int toolId, int statusId)> {
        #region Constructor
        public WcfToolStatusGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null) : base(dbConnection, inheritedAlias, leftJoinToParent) { }
        #endregion

        public override string Table => "ToolStatus";
        protected override string LocalAlias => "ts";
        protected override List<string> ColumnNames { get; } = new List<string> { "ToolID", "StatusID", "Info", "EmployeeID", "DateApplied", "DataSerialized" };

        /// <summary>
        /// Lists both key columns under their aliased result names, separated by a comma.
        /// </summary>
        internal override string PrimaryKey => Alias + "_ToolID, " + Alias + "_StatusID";

        /// <summary>
        /// Returns one equality filter per key part, so both tool id and status id must match.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters((int toolId, int statusId) key) {
            return new List<Tuple<string, DbParameter>> {
                new Tuple<string, DbParameter>(Alias + ".ToolID = @toolId", DalFactory.GetDbParameter("@toolId", SqlDbType.Int, key.toolId)),
                new Tuple<string, DbParameter>(Alias + ".StatusID = @statusId", DalFactory.GetDbParameter("@statusId", SqlDbType.Int, key.statusId))
            };
        }

        public WcfToolStatus GetByToolIdAndStatusId(int toolId, int statusId) {
            return GetByPrimaryKey((toolId, statusId));
        }

        /// <summary>
        /// Returns every status a tool currently has, which can be several rows because the status
        /// id is part of the key.
        /// </summary>
        public List<WcfToolStatus> FilterByToolId(int toolId) {
            var sqlWhere = Alias + ".ToolID = @toolId";
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId) };
            return Get(GetDbQuery(sqlWhere), sqlParameters);
        }

        /// <summary>
        /// Converts the enum to its int value, because StatusID is stored as an int.
        /// </summary>
        public List<WcfToolStatus> FilterByStatusType(ToolControlSystem.Enums.ToolStatuses statusType) {
            var sqlWhere = Alias + ".StatusID = @statusId";
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@statusId", SqlDbType.Int, (int)statusType) };
            return Get(GetDbQuery(sqlWhere), sqlParameters);
        }

        public List<WcfToolStatus> FilterByAlertedStatusAndToolId(int toolId) {
            //INNER JOIN: To verify that the current ToolStatus should generate an alert. Also, the join is aliased as "Alias_st" to prevent errors if WHERE filters are added in the future.
            var sqlWhere = Alias + ".ToolID = @toolId";

            var statusJoin = $@"
                INNER JOIN StatusTypes AS {Alias}_st
                    ON {Alias}_st.GenerateAlert = 1 AND {Alias}_st.ID = {Alias}.StatusID
                ";

            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId) };
            return Get(GetDbQuery(sqlWhere, statusJoin), sqlParameters);
        }

        /// <summary>
        /// Left-joins issued tools on the tool id. A status row is kept if it belongs to the tool
        /// itself or to an issued-tool row whose LoggingToolID is that tool.
        /// </summary>
        public List<WcfToolStatus> FilterByToolIdOrIssuedToolLoggingId(int toolId) {
            var issuedToolGetter = new WcfIssuedToolGetter(mDbConnection, Alias);
            var sqlWhere = $"({Alias}.ToolID = @toolId OR {issuedToolGetter.Alias}.LoggingToolID = @toolId)";
            var issuedToolJoin = issuedToolGetter.LeftJoin + ".ToolID = " + Alias + ".ToolId";
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId) };

            return Get(GetDbQuery(sqlWhere, issuedToolJoin), sqlParameters);
        }

        /// <summary>
        /// The filter is on a column of the joined tool table, so rows without a matching tool fail
        /// the WHERE clause, and the left join acts as an inner join.
        /// </summary>
        public List<WcfToolStatus> FilterByToolDeviceLocationId(int deviceLocationId) {
            var toolGetter = new WcfToolGetter(mDbConnection, Alias);
            var sqlWhere = toolGetter.Alias + ".DeviceLocationId = @deviceLocationId";
            var toolJoin = toolGetter.LeftJoin + ".ID = " + Alias + ".ToolID";
            var sqlParameters = new List<DbParameter> { DalFactory.GetDbParameter("@deviceLocationId", SqlDbType.Int, deviceLocationId) };

            return Get(GetDbQuery(sqlWhere, toolJoin), sqlParameters);
        }

        /// <summary>
        /// Only the null test is applied, so an empty but non-null serialized value still matches.
        /// </summary>
        public List<WcfToolStatus> FilterByDataExists() {
            var sqlWhere = $"{Alias}.DataSerialized IS NOT NULL";
            return Get(GetDbQuery(sqlWhere));
        }

        /// <summary>
        /// The Info column is read as an optional tool id and passed on as such, and the employee
        /// id may be null.
        /// </summary>
        public override WcfToolStatus ExtractFromDataReader(DbDataReader dr) {
            var toolId = ReadNullableInt(dr, "ToolID");
            if (toolId == null) return null;
            var infoToolId = ReadNullableInt(dr, "Info");
            var employeeId = ReadNullableInt(dr, "EmployeeID");

            return new WcfToolStatus(toolId.Value,
                ReadInt(dr, "StatusID"),
                ReadDateTime(dr, "DateApplied"),
                infoToolId,
                employeeId,
                ReadString(dr, "DataSerialized")
            );
        }
    }
}
