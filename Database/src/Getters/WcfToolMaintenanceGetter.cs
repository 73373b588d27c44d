/*
 * Reads the ToolMaintenance table, keyed by the pair of tool ID and master maintenance ID, into
 * WcfToolMaintenance objects. The key travels as a ValueTuple whose first item is the tool ID and
 * second the master maintenance ID, and GetPrimaryKeyFilters turns it into conditions. The warning
 * and overdue filters join the master maintenance definition through a WcfMasterMaintenanceGetter
 * and compare the tool's dates and counters with its limits. Other filters select by tool, master
 * maintenance, device location or maintenance type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfToolMaintenanceGetter : AbstractGetter<WcfToolMaintenance, ValueTuple<int, int>>
    {
        #region Name Constants

        protected override List<string> ColumnNames { get; } = new List<string>() { "ToolID", "MasterMaintenanceID", "DateLastMaintenance", "Cycles", "Uses", "Issues", "DueDate", "WarningDate" };

        #endregion

        #region Constructors

        public WcfToolMaintenanceGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }
        #endregion

        #region Properties

        public override string Table
        {
            get { return "ToolMaintenance"; }
        }

        protected override string LocalAlias
        {
            get { return "tm"; }
        }

        #endregion

        /// <summary>
        /// Composite key made of the two aliased key columns rather than a single ID.
        /// </summary>
        internal override string PrimaryKey => $"{Alias}_ToolID, {Alias}_MasterMaintenanceID";

        /// <summary>
        /// Item1 goes to ToolID and Item2 to MasterMaintenanceID, each with its own condition and
        /// parameter; a caller that swaps them looks up a different row.
        /// </summary>
        internal override List<Tuple<string, DbParameter>> GetPrimaryKeyFilters(ValueTuple<int, int> key)
        {
            return new List<Tuple<string, DbParameter>>
            {
                new Tuple<string, DbParameter>(
                    $"{Alias}.ToolID = @toolId",
                    DalFactory.GetDbParameter("@toolId", SqlDbType.Int, key.Item1)
                ),
                new Tuple<string, DbParameter>(
                    $"{Alias}.MasterMaintenanceID = @masterMaintenanceID",
                    DalFactory.GetDbParameter("@masterMaintenanceID", SqlDbType.Int, key.Item2)
                ),
            };
        }

        #region Custom Getters
        /// <summary>
        /// Finds maintenances inside their warning window but not yet overdue, on any of four
        /// criteria: date, issues, uses or cycles.
        /// </summary>
        public List<WcfToolMaintenance> FilterByWarnedMaintenances(DateTime today)
        {
            // The master getter is built with this getter's Alias as its inherited alias, and its
            // Alias qualifies the master columns in the filter; the join text it exposes is
            // completed here with the ID match.
            WcfMasterMaintenanceGetter masterMaintGetter = new WcfMasterMaintenanceGetter(mDbConnection, Alias);
            string dbJoin = $"{masterMaintGetter.LeftJoin}.ID = {Alias}.MasterMaintenanceID";
            // Each counter branch is a half-open range below the overdue limit: with OverdueIssues
            // 10 and WarningIssues 3, issue counts 7 to 9 warn and 10 does not. When a limit is
            // NULL in the master row, its comparisons are never true, so that branch cannot match.
            string dbFilter = $@"
(
    (({Alias}.WarningDate <= @today)
        AND
    ({Alias}.DueDate > @today))

    OR

    (({Alias}.Issues >= {masterMaintGetter.Alias}.OverdueIssues - {masterMaintGetter.Alias}.WarningIssues)
        AND
    ({Alias}.Issues < {masterMaintGetter.Alias}.OverdueIssues))

    OR

    (({Alias}.Uses >= {masterMaintGetter.Alias}.OverdueUses - {masterMaintGetter.Alias}.WarningUses)
        AND
    ({Alias}.Uses < {masterMaintGetter.Alias}.OverdueUses))

    OR

    (({Alias}.Cycles >= {masterMaintGetter.Alias}.OverdueMaintCycles - {masterMaintGetter.Alias}.WarningMaintCycles)
        AND
    ({Alias}.Cycles < {masterMaintGetter.Alias}.OverdueMaintCycles))
)";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@today", SqlDbType.DateTime, today)
            };

            return Get(GetDbQuery(dbFilter, dbJoin), dbParams);
        }

        public List<WcfToolMaintenance> FilterByOverdueMaintenances(DateTime today)
        {
            WcfMasterMaintenanceGetter masterMaintGetter = new WcfMasterMaintenanceGetter(mDbConnection, Alias);
            string dbJoin = $"{masterMaintGetter.LeftJoin}.ID = {Alias}.MasterMaintenanceID";
            // A row is overdue when it was never maintained and has no due date while the master
            // defines OverdueDays, when its due date has passed, or when any counter has reached
            // its limit. A row can appear both here and in the warned list when different criteria
            // apply.
            string dbFilter = $@"
            (
                ({Alias}.DateLastMaintenance IS NULL AND {Alias}.DueDate IS NULL AND {masterMaintGetter.Alias}.OverdueDays IS NOT NULL)
                    OR
                ({Alias}.DueDate <= @today)
                    OR
                ({Alias}.Issues >= {masterMaintGetter.Alias}.OverdueIssues)
                    OR
                ({Alias}.Uses >= {masterMaintGetter.Alias}.OverdueUses)
                    OR
                ({Alias}.Cycles >= {masterMaintGetter.Alias}.OverdueMaintCycles)
            )";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@today", SqlDbType.DateTime, today)
            };

            return Get(GetDbQuery(dbFilter, dbJoin), dbParams);
        }

        public List<WcfToolMaintenance> FilterByDeviceLocationId(int deviceLocationId)
        {
            // Joins Tools through a WcfToolGetter that inherits this getter's Alias, so the device
            // location is taken from the tool row.
            WcfToolGetter toolGetter = new WcfToolGetter(mDbConnection, Alias);
            string dbJoin = $"{toolGetter.LeftJoin}.ID = {Alias}.ToolID";
            string dbFilter = $"{toolGetter.Alias}.DeviceLocationId = @deviceLocationId";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@deviceLocationId", SqlDbType.Int, deviceLocationId),
            };

            return Get(GetDbQuery(dbFilter, dbJoin), dbParams);
        }
        public List<WcfToolMaintenance> FilterByToolId(int toolId)
        {
            string dbFilter = $"{Alias}.ToolID = @toolId";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId),
            };

            return Get(GetDbQuery(dbFilter), dbParams);
        }

        public List<WcfToolMaintenance> FilterByMasterMaintenanceId(int masterMaintenanceId)
        {
            string dbFilter = $"{Alias}.MasterMaintenanceID = @masterMaintenanceId";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@masterMaintenanceId", SqlDbType.Int, masterMaintenanceId),
            };

            return Get(GetDbQuery(dbFilter), dbParams);
        }

        public List<WcfToolMaintenance> FilterByMaintenanceType(int maintenanceTypeId)
        {
            // The INNER JOIN drops maintenance rows whose master maintenance is missing; the alias
            // mm is fixed rather than derived from Alias.
            string dbJoin = 
                $@"INNER JOIN MasterMaintenance mm ON {Alias}.MasterMaintenanceID = mm.ID";
            string dbFilter = $"mm.MaintenanceTypeID = @maintenanceTypeID";

            List<DbParameter> dbParams = new List<DbParameter>
            {
                DalFactory.GetDbParameter("@maintenanceTypeID", SqlDbType.Int, maintenanceTypeId),
            };

            return Get(GetDbQuery(dbFilter, dbJoin), dbParams);
        }
        public WcfToolMaintenance GetByToolIdAndMasterMaintenanceId(int toolId, int masterMaintenanceId)
        {
            // Builds the key in the order GetPrimaryKeyFilters expects, tool ID first.
            return GetByPrimaryKey((toolId, masterMaintenanceId));
        }

        #endregion

        #region Misc

        /// <summary>
        /// A null ToolID yields null. Cycles, Uses and Issues are read as nullable ints and
        /// converted to nullable uints, so a database NULL stays null instead of becoming 0.
        /// </summary>
        public override WcfToolMaintenance ExtractFromDataReader(DbDataReader dr)
        {
            int? toolId = ReadNullableInt(dr, "ToolID");
            if (toolId == null) return null;

            WcfToolMaintenance toolMaintenance = new WcfToolMaintenance()
            {
                ToolId = (int)toolId,
                MasterMaintenanceId = ReadInt(dr, "MasterMaintenanceID"),
                DateLastMaintenance = ReadNullableDateTime(dr, "DateLastMaintenance")
            };


            int? cyclesNull = ReadNullableInt(dr, "Cycles");
            toolMaintenance.Cycles = cyclesNull == null ? (uint?)null : (uint)cyclesNull.GetValueOrDefault();

            int? usesNull = ReadNullableInt(dr, "Uses");
            toolMaintenance.Uses = usesNull == null ? (uint?)null : (uint)usesNull.GetValueOrDefault();

            int? issuesNull = ReadNullableInt(dr, "Issues");
            toolMaintenance.Issues = issuesNull == null ? (uint?)null : (uint)issuesNull.GetValueOrDefault();
            
            toolMaintenance.DueDate = ReadNullableDateTime(dr, "DueDate");
            toolMaintenance.WarningDate = ReadNullableDateTime(dr, "WarningDate");

            return toolMaintenance;
        }
        #endregion

    }
}
