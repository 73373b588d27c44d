/*
 * Works out which parent/child kit links were removed or added by comparing a tool's new kit list
 * with its stored one, and builds one event-log entry per changed link. IsMatch decides whether
 * two links are the same. Links found in both lists produce no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ToolParentChildChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfToolsParentChild[] update, WcfToolUpdate old, int toolHomeLocationId, int toolHomeParentId, LogInfo info)
        {
            // A null `old` or null KitTools is treated as an empty list, so every link in `update`
            // is logged as added. `update` itself must not be null.
            WcfToolsParentChild[] oldKitTools = old?.KitTools ?? new WcfToolsParentChild[] { };
            DateTime now = info.LogTime;

            List<WcfEventLog> returnVal = new List<WcfEventLog>();

            // Example: old {A, B} and update {B, C} give removed {A} and added {C}.
            List<WcfToolsParentChild> removed = oldKitTools.Where(okt => !update.Any(u => u.IsMatch(okt))).ToList();
            List<WcfToolsParentChild> added = update.Where(u => !oldKitTools.Any(okt => okt.IsMatch(u))).ToList();

            // Removals are logged before additions. ChildId is read with .Value, so this throws
            // for a link without a child id.
            foreach(var rem in removed)
            {
                returnVal.Add(ToolControlSystem.EventLog.DbChange.ToolParentChildLogBuilder.Removed(now, info.EmployeeId, rem.ParentId, rem.ChildId.Value, rem.LocationGenericsId, toolHomeLocationId, toolHomeParentId));
            }
            foreach (var add in added)
            {
                returnVal.Add(ToolControlSystem.EventLog.DbChange.ToolParentChildLogBuilder.Added(now, info.EmployeeId, add.ParentId, add.ChildId.Value, add.LocationGenericsId, toolHomeLocationId, toolHomeParentId));
            }

            return returnVal;
        }
    }
}
