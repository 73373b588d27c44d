/*
 * Logs a tolerance change on a tool pocket by comparing the new pocket with its previous state;
 * nothing is logged when there is no previous state.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class PocketChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfPocket update, WcfPocket old,
            int parentLocationId, int? currentToolId, LogInfo info)
        {
            var logs = new List<WcfEventLog>();
            if (old == null)
            {
                return logs;
            }

            if (update.Tolerance != old.Tolerance)
            {
                // A null tolerance on either side is written as EventLog.EMPTY_SYMBOL, so going
                // from null to a value still counts as a change.
                logs.Add(PocketLogBuilder.ToleranceChanged(info.LogTime, info.EmployeeId, update.ID,
                    update.LocationID, parentLocationId,
                    currentToolId, update.Drawer, old.Tolerance?.ToString() ?? EventLog.EMPTY_SYMBOL,
                    update.Tolerance?.ToString() ?? EventLog.EMPTY_SYMBOL));
            }

            return logs;
        }
    }
}
