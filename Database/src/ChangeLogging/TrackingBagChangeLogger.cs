/*
 * Builds exactly one event-log entry for a tracking bag. `isDeleting` chooses between a deleted
 * and an added entry, both with the bag's id and tag.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class TrackingBagChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfTrackingBag update, bool isDeleting, LogInfo info)
        {
            List<WcfEventLog> eventLogs = new List<WcfEventLog>();

            if (isDeleting)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.TrackingBagLogBuilder.DeletedByUser(info.LogTime, info.EmployeeId, update.Id, update.Tag));
            }
            else
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.TrackingBagLogBuilder.AddedByUser(info.LogTime, info.EmployeeId, update.Id, update.Tag));
            }

            return eventLogs;
        }
    }
}
