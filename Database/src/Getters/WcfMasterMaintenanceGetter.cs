/*
 * Maps rows of MasterMaintenance to WcfMasterMaintenance. Each row carries the master tool and
 * maintenance type ids, the overdue and warning thresholds in days, maintenance cycles, uses and
 * issues, and the initial overdue days.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace Database.Getters
{
    public class WcfMasterMaintenanceGetter : AbstractGetter<WcfMasterMaintenance>
    {
        /// <summary>
        /// The threshold reads below use nameof on the WcfMasterMaintenance properties, so each
        /// threshold column listed here must keep the same name as its property.
        /// </summary>
        protected override List<string> ColumnNames { get; } = new List<string>
        {
            "ID",
            "MasterToolID",
            "MaintenanceTypeID",
            "OverdueDays",
            "OverdueMaintCycles",
            "OverdueUses",
            "OverdueIssues",
            "WarningDays",
            "WarningMaintCycles",
            "WarningUses",
            "WarningIssues",
            "InitialOverdueDays",
        };

        public WcfMasterMaintenanceGetter(DbConnection dbConnection, string inheritedAlias = null, string leftJoinToParent = null)
            : base(dbConnection, inheritedAlias, leftJoinToParent)
        {
        }

        public override string Table => "MasterMaintenance";
        protected override string LocalAlias => "mm";

        /// <summary>
        /// Asking for the next free local id is not supported and always throws.
        /// </summary>
        public override int GetNextAvailableLocalId()
        {
            throw new System.NotSupportedException();
        }

        public override WcfMasterMaintenance ExtractFromDataReader(DbDataReader dr)
        {
            // A null ID yields null. MasterToolID and MaintenanceTypeID are read as required ints,
            // while every threshold is nullable, so a missing threshold stays null rather than
            // becoming zero.
            var id = ReadNullableInt(dr, "ID");
            if (!id.HasValue)
            {
                return null;
            }

            return new WcfMasterMaintenance
            {
                Id = id.Value,
                MasterToolId = ReadInt(dr, "MasterToolID"),
                MaintenanceTypeId = ReadInt(dr, "MaintenanceTypeID"),
                OverdueDays = ReadNullableInt(dr, nameof(WcfMasterMaintenance.OverdueDays)),
                OverdueMaintCycles = ReadNullableInt(dr, nameof(WcfMasterMaintenance.OverdueMaintCycles)),
                OverdueUses = ReadNullableInt(dr, nameof(WcfMasterMaintenance.OverdueUses)),
                OverdueIssues = ReadNullableInt(dr, nameof(WcfMasterMaintenance.OverdueIssues)),
                WarningDays = ReadNullableInt(dr, nameof(WcfMasterMaintenance.WarningDays)),
                WarningMaintCycles = ReadNullableInt(dr, nameof(WcfMasterMaintenance.WarningMaintCycles)),
                WarningUses = ReadNullableInt(dr, nameof(WcfMasterMaintenance.WarningUses)),
                WarningIssues = ReadNullableInt(dr, nameof(WcfMasterMaintenance.WarningIssues)),
                InitialOverdueDays = ReadNullableInt(dr, nameof(WcfMasterMaintenance.InitialOverdueDays)),
            };
        }
    }
}
