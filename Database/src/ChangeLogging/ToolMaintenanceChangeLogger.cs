/*
 * Builds event-log entries for a tool's maintenance record by comparing the updated record with
 * the stored one. Only the counters and dates that differ produce entries, in a fixed order:
 * cycles, due date, last-maintenance date, issues, uses. Each entry carries the tool, its home
 * location and parent, and the maintenance type's id and text. The list is returned to the caller
 * and nothing is written here.
 */
using ToolControlSystem.Wcf;
using System.Collections.Generic;

namespace Database.ChangeLogging
{
    public static class ToolMaintenanceChangeLogger
    {
        /// <summary>
        /// `old` is dereferenced without a null check, so the caller must pass an existing record.
        /// The two home ids are passed straight into every entry.
        /// </summary>
        public static List<WcfEventLog> LogChanges(this WcfToolMaintenance update, WcfToolMaintenance old, int toolHomeLocationId, int toolHomeParentId, LogInfo info)
        {
            List<WcfEventLog> eventLogs = new List<WcfEventLog>();
            // The maintenance type is found in two steps: the master maintenance row for
            // update.MasterMaintenanceId, then its MaintenanceTypeId. This lookup runs even when
            // no field differs.
            WcfMaintenanceType maintenanceType = new Getters.WcfMaintenanceTypeGetter(info.DbConnection).GetByPrimaryKey((new Update.MasterMaintenanceDb(info.DbConnection, true)).GetById(update.MasterMaintenanceId).MaintenanceTypeId);

            // Counts are logged as strings. For example, Cycles going from 10 to 12 gives one
            // entry with "10" and "12".
            if (update.Cycles != old.Cycles)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolMaintenancesLogBuilder.ToolCyclesChanged(info.LogTime, info.EmployeeId, update.ToolId, toolHomeLocationId, toolHomeParentId, maintenanceType.Id, maintenanceType.CustomText.ToString(), old.Cycles.ToString(), update.Cycles.ToString()));
            }
            if (update.DueDate != old.DueDate)
            {
                // Dates are passed to the builder as they are, not turned into strings.
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolMaintenancesLogBuilder.ToolDateDueChanged(info.LogTime, info.EmployeeId, update.ToolId, toolHomeLocationId, toolHomeParentId, maintenanceType.Id, maintenanceType.CustomText.ToString(), old.DueDate, update.DueDate));
            }
            if (update.DateLastMaintenance != old.DateLastMaintenance)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolMaintenancesLogBuilder.ToolDateLastMaintenanceChanged(info.LogTime, info.EmployeeId, update.ToolId, toolHomeLocationId, toolHomeParentId, maintenanceType.Id, maintenanceType.CustomText.ToString(), old.DateLastMaintenance, update.DateLastMaintenance));
            }
            if (update.Issues != old.Issues)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolMaintenancesLogBuilder.ToolTimesIssuedsChanged(info.LogTime, info.EmployeeId, update.ToolId, toolHomeLocationId, toolHomeParentId, maintenanceType.Id, maintenanceType.CustomText.ToString(), old.Issues.ToString(), update.Issues.ToString()));
            }
            if (update.Uses != old.Uses)
            {
                eventLogs.Add(ToolControlSystem.EventLog.DbChange.ToolMaintenancesLogBuilder.ToolUsesChanged(info.LogTime, info.EmployeeId, update.ToolId, toolHomeLocationId, toolHomeParentId, maintenanceType.Id, maintenanceType.CustomText.ToString(), old.Uses.ToString(), update.Uses.ToString()));
            }
            

            return eventLogs;
        }
    }
}
