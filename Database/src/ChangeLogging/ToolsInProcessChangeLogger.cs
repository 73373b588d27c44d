/*
 * Builds one event-log entry per tool-in-process record for a given stage of its handling: dropped
 * off, picked up, delivering, waiting to be received, received, confirmed, not confirmed or
 * completed. The public wrappers each fix the stage and call the private core. The core loads
 * every related personal tool, employee, tool, location parent and tag into dictionaries first. It
 * then builds the entries from those dictionaries, so each related record is fetched once for the
 * whole batch.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ToolsInProcessChangeLogger
    {
        /// <summary>
        /// Private so that callers go through the named wrappers, which choose the action.
        /// </summary>
        static List<WcfEventLog> LogChanges(this List<WcfToolInProcess> tips, ToolControlSystem.Enums.LogActions action, LogInfo info)
        {
            Getters.WcfPersonalToolGetter personalToolGetter = new Getters.WcfPersonalToolGetter(info.DbConnection);
            var personalTools = tips.Where(tip => tip.PersonalToolID.HasValue).Select(tip => tip.PersonalToolID.Value).ToDictionary(id => id, id => personalToolGetter.GetByPrimaryKey(id));
            Getters.WcfEmployeeGetter empGetter = new Getters.WcfEmployeeGetter(info.DbConnection);
            // Employees are needed both as originators and as personal-tool owners. Each is mapped
            // to its home location id, not to the full record.
            var employees = tips.Select(tip => tip.OriginatorID).Concat(personalTools.Select(pt => pt.Value.OwnerId)).Distinct().ToDictionary(id => id, id => empGetter.GetByPrimaryKey(id).HomeLocationId);
            Getters.WcfToolGetter toolGetter = new Getters.WcfToolGetter(info.DbConnection);
            var tools = tips.Where(tip => tip.ToolID.HasValue).Select(tip => tip.ToolID.Value).ToDictionary(id => id, id => toolGetter.GetByPrimaryKey(id));
            Update.LocationTreeDb treeDb = new Update.LocationTreeDb(info.DbConnection);
            // The location parent dictionary covers both the record's own location and the tool's
            // home location, so both parent lookups in the loop hit the same map.
            var locations = tips.Select(tip => tip.LocationId).Concat(tools.Select(tl => tl.Value.HomeLocationID)).Distinct().ToDictionary(id => id, id => treeDb.GetParentLocationLoggingForLocationId(id));
            Update.TagDb tagDb = new Update.TagDb(info.DbConnection);
            // A tracking id with no tag row maps to null, so the entry is built with a null tag.
            var tags = tips.Where(tip => tip.TrackingID.HasValue).Select(tip => tip.TrackingID.Value).Distinct().ToDictionary(id => id, id => tagDb.GetByTrackingId(id)?.Tag);

            List<WcfEventLog> returnVal = new List<WcfEventLog>();
            foreach(var tip in tips)
            {
                // A missing id is turned into -1, so TryGetValue leaves pt, tl and tag null when
                // the record has no such id.
                personalTools.TryGetValue(tip.PersonalToolID ?? -1, out WcfPersonalTool pt);
                tools.TryGetValue(tip.ToolID ?? -1, out WcfTool tl);
                // Stays null when the record has no tool. The owner fallback below then takes
                // over.
                int? homeLocationParent = null;
                if(tl != null)
                {
                    locations.TryGetValue(tl.HomeLocationID, out var homeLocationParentTemp);
                    homeLocationParent = homeLocationParentTemp;
                }
                tags.TryGetValue(tip.TrackingID ?? -1, out var tag);
                // With a tool, the home location and its parent come from the tool. Without one,
                // both come from the personal tool owner's home location. In that case pt must
                // have been found, or reading pt.OwnerId throws.
                returnVal.Add(ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.LogBuilder(action, info.LogTime, tip.OriginatorID, employees[tip.OriginatorID], tip.ToolID, tip.PersonalToolID, tl?.DeviceLocationID, tl?.HomeLocationID ?? employees[pt.OwnerId], homeLocationParent ?? employees[pt.OwnerId], tip.RespEmpId, tip.LocationId, locations[tip.LocationId], tag));
            }

            return returnVal;
        }
        /// <summary>
        /// Each wrapper passes its stage's action from ToolsInProcessLogBuilder to the shared core.
        /// </summary>
        public static List<WcfEventLog> LogChanges_DroppedOff(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.DroppedOff, info);
        public static List<WcfEventLog> LogChanges_PickedUp(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.PickedUp, info);
        public static List<WcfEventLog> LogChanges_Delivering(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.Delivering, info);
        public static List<WcfEventLog> LogChanges_WaitingToBeReceived(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.WaitingToBeReceived, info);
        public static List<WcfEventLog> LogChanges_Received(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.Received, info);
        public static List<WcfEventLog> LogChanges_Confirmed(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.Confirmed, info);
        public static List<WcfEventLog> LogChanges_NotConfirmed(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.NotConfirmed, info);
        public static List<WcfEventLog> LogChanges_Completed(this List<WcfToolInProcess> tips, LogInfo info) => LogChanges(tips, ToolControlSystem.EventLog.DbChange.ToolsInProcessLogBuilder.Completed, info);
    }
}
