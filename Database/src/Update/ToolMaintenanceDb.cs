/*
 * Keeps one maintenance timer row per tool and master maintenance, keyed by the pair ToolID and
 * MasterMaintenanceID rather than by an identity column. Values lists the timer columns and Keys
 * the key pair. Inserts join the two lists, while Update turns Values into its SET clause and
 * matches the key in WHERE. Other methods fan one master maintenance out to the active tools of a
 * master tool, recompute warning dates across its instances, or delete rows by tool, by master
 * maintenance or for deactivated tools.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// The maintenance timers of tool instances, one ToolMaintenance row per tool and master
    /// maintenance.
    /// </summary>
    public class ToolMaintenanceDb : IDbUpdaterFull<WcfToolMaintenance>, IDbUpdaterBulk<WcfToolMaintenance>, IDbDelete<WcfToolMaintenance>
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// isServiceDb is taken like the other writers; these rows have no identity key, so it
        /// changes nothing here.
        /// </summary>
        public ToolMaintenanceDb(DbConnection dbConnection, bool isServiceDb = false)
        {
            mDbConnection = dbConnection;
        }

        private static (string column, SqlDbType type, object value)[] Values(WcfToolMaintenance item)
        {
            // Cycles, Uses and Issues are cast to int? so that each parameter carries an int or
            // null. Update and both single-row inserts build on this list, so a column added here
            // reaches all of them together.
            return new (string, SqlDbType, object)[]
            {
                ("DateLastMaintenance", SqlDbType.DateTime, item.DateLastMaintenance),
                ("Cycles", SqlDbType.Int, (int?)item.Cycles),
                ("Uses", SqlDbType.Int, (int?)item.Uses),
                ("Issues", SqlDbType.Int, (int?)item.Issues),
                ("DueDate", SqlDbType.DateTime, item.DueDate),
                ("WarningDate", SqlDbType.DateTime, item.WarningDate)
            };
        }

        private static (string, SqlDbType, object)[] Keys(int toolId, int masterMaintenanceId)
        {
            return new (string, SqlDbType, object)[] { ("ToolID", SqlDbType.Int, toolId), ("MasterMaintenanceID", SqlDbType.Int, masterMaintenanceId) };
        }

        public void Add(WcfToolMaintenance item)
        {
            // This Insert overload takes no key flag or id; both key columns come from the item
            // itself.
            Insert(mDbConnection, "ToolMaintenance", Keys(item.ToolId, item.MasterMaintenanceId).Concat(Values(item)).ToArray());
        }

        public void Add(List<WcfToolMaintenance> items)
        {
            // Column names and projected values pair up by position, in the same order as Keys
            // followed by Values.
            BulkInsert(mDbConnection, "ToolMaintenance", items,
                new[] { ("ToolID", typeof(int)), ("MasterMaintenanceID", typeof(int)), ("DateLastMaintenance", typeof(DateTime)), ("Cycles", typeof(int)),
                        ("Uses", typeof(int)), ("Issues", typeof(int)), ("DueDate", typeof(DateTime)), ("WarningDate", typeof(DateTime)) },
                i => new object[] { i.ToolId, i.MasterMaintenanceId, i.DateLastMaintenance, (int?)i.Cycles, (int?)i.Uses, (int?)i.Issues, i.DueDate, i.WarningDate });
        }

        /// <summary>
        /// Gives a copy of the maintenance (its ToolId is not used) to every active tool of the
        /// master tool.
        /// </summary>
        public void AddForAllMasterToolInstances(WcfToolMaintenance item, int masterToolId)
        {
            // Only tools with Deactivated = 0 get a row; when there are no such tools, nothing is
            // written.
            var toolIds = ReadInts(mDbConnection, "SELECT ID FROM Tools WHERE MasterToolID = @masterToolId AND Deactivated = 0",
                Param("@masterToolId", SqlDbType.Int, masterToolId));
            foreach (var toolId in toolIds)
            {
                // Every tool gets the item's MasterMaintenanceId and timer values. No check is
                // made for a row the tool already has.
                Insert(mDbConnection, "ToolMaintenance", Keys(toolId, item.MasterMaintenanceId).Concat(Values(item)).ToArray());
            }
        }

        public void Update(WcfToolMaintenance item)
        {
            // The SET clause reads, for example, 'DateLastMaintenance = @DateLastMaintenance,
            // Cycles = @Cycles, ...'. The parameters come from the same Values list, so each
            // placeholder has a value, and the key parameters use other names so they cannot
            // clash.
            Execute(mDbConnection, $@"UPDATE ToolMaintenance SET {string.Join(", ", Values(item).Select(v => $"{v.column} = @{v.column}"))}
WHERE ToolID = @toolId AND MasterMaintenanceID = @masterMaintenanceId",
                Values(item).Select(v => Param("@" + v.column, v.type, v.value))
                    .Concat(new[] { Param("@toolId", SqlDbType.Int, item.ToolId), Param("@masterMaintenanceId", SqlDbType.Int, item.MasterMaintenanceId) }).ToArray());
        }

        /// <summary>
        /// Sets the warning date of every tool's instance of the master maintenance to the given
        /// number of days before its due date; no warning days clears it.
        /// </summary>
        public void UpdateWarningDateForAllMasterMaintInstances(int? warningDays, int masterMaintenanceId)
        {
            var instances = Read(mDbConnection, "SELECT ToolID, DueDate FROM ToolMaintenance WHERE MasterMaintenanceID = @id",
                r => (toolId: Convert.ToInt32(r["ToolID"]), dueDate: NullableDateTime(r, "DueDate")),
                Param("@id", SqlDbType.Int, masterMaintenanceId));
            foreach (var instance in instances)
            {
                // Example: warningDays 7 gives a warning date seven days before the row's due
                // date. A row without a due date, or a null warningDays, gets a null warning date.
                var warningDate = warningDays == null || instance.dueDate == null ? (DateTime?)null : instance.dueDate.Value.AddDays(-warningDays.Value);
                // There is one UPDATE per instance, keyed by tool and master maintenance, because
                // each row's warning date depends on its own due date.
                Execute(mDbConnection, "UPDATE ToolMaintenance SET WarningDate = @warningDate WHERE ToolID = @toolId AND MasterMaintenanceID = @id",
                    Param("@warningDate", SqlDbType.DateTime, warningDate), Param("@toolId", SqlDbType.Int, instance.toolId), Param("@id", SqlDbType.Int, masterMaintenanceId));
            }
        }

        public void Delete(WcfToolMaintenance item)
        {
            Execute(mDbConnection, "DELETE FROM ToolMaintenance WHERE ToolID = @toolId AND MasterMaintenanceID = @masterMaintenanceId",
                Param("@toolId", SqlDbType.Int, item.ToolId), Param("@masterMaintenanceId", SqlDbType.Int, item.MasterMaintenanceId));
        }

        public void DeleteAllForToolId(int toolId)
        {
            DbCommandHelper.Delete(mDbConnection, "ToolMaintenance", "ToolID", toolId);
        }

        /// <summary>
        /// Removes the master maintenance from every tool.
        /// </summary>
        public void DeleteForToolInstances(int masterMaintenanceId)
        {
            DbCommandHelper.Delete(mDbConnection, "ToolMaintenance", "MasterMaintenanceID", masterMaintenanceId);
        }

        public void DeleteAllAssignedToDeactivatedTools()
        {
            // Removes in one statement the timers of all tools with Deactivated = 1. This is the
            // counterpart of the active-only filter in AddForAllMasterToolInstances.
            Execute(mDbConnection, "DELETE FROM ToolMaintenance WHERE ToolID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }
    }
}
