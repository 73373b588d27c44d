/*
 * Computes favorite additions and removals for one location as set differences between the
 * previous and new id lists, with removals logged first.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class LocationsFavoritesChangeLogger
    {
        public static List<WcfEventLog> LogChanges(List<int> update, int locationId, int locationParentId, List<int> previousFavoriteIds, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // Except also drops duplicates, so an id listed twice is logged once. For example,
            // previous [1,2] and update [2,3] log 1 deleted, then 3 added.
            logList.AddRange(previousFavoriteIds.Except(update).Select(deletedId => LocationsFavoritesLogBuilder.Deleted(info.EmployeeId, locationId, locationParentId, deletedId, info.LogTime)));

            logList.AddRange(update.Except(previousFavoriteIds).Select(addedId => LocationsFavoritesLogBuilder.Added(info.EmployeeId, locationId, locationParentId, addedId, info.LogTime)));
            
            return logList;
        }
    }
}
