/*
 * Builds event-log entries for a tool quantity monitor at a location. It compares minimum,
 * maximum, reorder point and reorder quantity one by one, and adds an entry for each that changed,
 * in that order.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ToolQuantityMonitorLogger
    {
        /// <summary>
        /// `old` may be null, for a newly created monitor. parentSourceId is copied into every
        /// entry.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfToolQuantityMonitor update, WcfToolQuantityMonitor old, int parentSourceId, LogInfo info)
        {
            List<WcfEventLog> eventLogs = new List<WcfEventLog>();

            // When `old` is null, `old?.Minimum` is null. Any field in `update` that has a value
            // then counts as changed, and it is logged with a null old value. The same holds for
            // the three checks below.
            if (update.Minimum != old?.Minimum)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolQuantityMonitorLogBuilder.MinimumChanged(info.LogTime, info.EmployeeId, update.MasterToolID, update.LocationID, parentSourceId, old?.Minimum, update.Minimum));
            }
            if (update.Maximum != old?.Maximum)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolQuantityMonitorLogBuilder.MaximumChanged(info.LogTime, info.EmployeeId, update.MasterToolID, update.LocationID, parentSourceId, old?.Maximum, update.Maximum));
            }
            if (update.ReorderPoint != old?.ReorderPoint)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolQuantityMonitorLogBuilder.ReorderPointChanged(info.LogTime, info.EmployeeId, update.MasterToolID, update.LocationID, parentSourceId, old?.ReorderPoint, update.ReorderPoint));
            }
            if (update.ReorderQuantity != old?.ReorderQuantity)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolQuantityMonitorLogBuilder.ReorderQuantityChanged(info.LogTime, info.EmployeeId, update.MasterToolID, update.LocationID, parentSourceId, old?.ReorderQuantity, update.ReorderQuantity));
            }

            return eventLogs;
        }
    }
}
