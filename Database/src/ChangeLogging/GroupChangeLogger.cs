/*
 * Builds group event-log entries by comparing new and previous group state, covering creation,
 * activation, name and home location. A missing previous record is logged as an add plus the
 * initial home location. It is then replaced by a baseline, so the same comparisons handle both
 * new and existing groups.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class GroupChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfGroup update, WcfGroup old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // if old is null, we know that it was just added:
            if (old == null)
            {
                logList.Add(GroupLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
                logList.Add(GroupLogBuilder.HomeLocationAdded(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
                // The baseline copies Id and home location and is active. For a new group, only
                // deactivation and a name differing from the baseline's unset name can still be
                // logged.
                old = new WcfGroup{Id = update.Id, Deactivated = false, HomeLocationId = update.HomeLocationId};
            }

            if (update.Deactivated && !old.Deactivated)
            {
                logList.Add(GroupLogBuilder.Deactivated(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            if (!update.Deactivated && old.Deactivated)
            {
                logList.Add(GroupLogBuilder.Reactivated(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }

            if (update.Name != old.Name)
            {
                logList.Add(GroupLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId, old.Name, update.Name));
            }
            if (update.HomeLocationId != old.HomeLocationId)
            {
                // A move is logged as removal from old.HomeLocationId and then addition to the new
                // home location.
                logList.Add(GroupLogBuilder.HomeLocationRemoved(info.LogTime, info.EmployeeId, update.Id, old.HomeLocationId));
                logList.Add(GroupLogBuilder.HomeLocationAdded(info.LogTime, info.EmployeeId, update.Id, update.HomeLocationId));
            }
            return logList;
        }
    }
}
