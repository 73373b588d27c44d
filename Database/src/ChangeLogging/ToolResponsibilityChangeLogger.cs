/*
 * Logs a change of home location for a group of tools. It builds one entry per tool id, from the
 * tool's old home and its logging parent to the new home and its parent.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ToolResponsibilityChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfToolResponsibilityUpdate update, List<WcfTool> oldTools, int newToolHomeId, LogInfo info)
        {
            Update.LocationTreeDb treeDb = new Update.LocationTreeDb(info.DbConnection);
            // Parents are looked up once per distinct old home location, not once per tool. The
            // dictionary below relies on every old tool's home being a key.
            var locationParents = oldTools.Select(t => t.HomeLocationID).Distinct().ToDictionary(id => id, id => treeDb.GetParentLocationLoggingForLocationId(id));
            int newToolHomeParentId = treeDb.GetParentLocationLoggingForLocationId(newToolHomeId);

            // Each id in ToolIds must be present in oldTools, because First throws otherwise. The
            // entries follow the order of ToolIds.
            return update.ToolIds.Select(T => oldTools.First(t => t.ID == T))
                .Select(t => ToolControlSystem.EventLog.DbChange.ToolLogBuilder.HomeLocationChanged(info.LogTime, info.EmployeeId, t.ID, t.HomeLocationID, locationParents[t.HomeLocationID], newToolHomeId, newToolHomeParentId))
                .ToList();
        }
    }
}
