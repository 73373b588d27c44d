/*
 * Compares an updated master maintenance record with its previous state and returns one event-log
 * entry for each threshold field whose value differs, in a fixed field order. The maintenance
 * type's display text is fetched once through the database connection in the log info, and every
 * entry carries it with the time, employee and master tool id. A null previous record is logged as
 * an addition. It is then compared as a fresh record that holds only the update's Id, so every
 * field set on the new record is also logged as a change. Null values are written as an empty
 * string.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;
using Database.Getters;
using EventLog = ToolControlSystem.EventLog;

namespace Database.ChangeLogging
{
    public static class MasterMaintenanceChangeLogger
    {
        /// <summary>
        /// Logs any changes identified by the logger
        /// </summary>
        /// <returns>A list of the WCF event logs generated.</returns>
        public static List<WcfEventLog> LogChanges(this WcfMasterMaintenance update, WcfMasterMaintenance old, LogInfo info, bool useServiceDb)
        {
            List<WcfEventLog> log = new List<WcfEventLog>();
            WcfMaintenanceTypeGetter maintTypeGetter = new WcfMaintenanceTypeGetter(info.DbConnection);
            // The type is looked up by the update's MaintenanceTypeId, so when the type itself
            // changes, every entry is labelled with the new type's name; it is resolved before any
            // comparison so all entries share it.
            var maintTypeName = maintTypeGetter.GetByPrimaryKey(update.MaintenanceTypeId).CustomText.ToString();
            if (old == null)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.Added(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName.ToString()));
                // A new object initialised with only the Id leaves the compared fields at their
                // defaults, so a new record with OverdueDays 30 also logs OverdueDays changing
                // from "" to "30".
                old = new WcfMasterMaintenance() { Id = update.Id };
            }
            // The nullable values use lifted comparison: null against null counts as equal, but
            // null against 0 counts as a change.
            if (update.OverdueDays != old.OverdueDays)
            {
                // Both values are passed as text, with null mapped to string.Empty rather than to
                // a placeholder symbol.
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.OverdueDaysChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.OverdueDays == null ? string.Empty : old.OverdueDays.Value.ToString(), update.OverdueDays == null ? string.Empty : update.OverdueDays.Value.ToString()));
            }
            if (update.InitialOverdueDays != old.InitialOverdueDays)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.InitialOverdueDaysChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.InitialOverdueDays == null ? string.Empty : old.InitialOverdueDays.Value.ToString(), update.InitialOverdueDays == null ? string.Empty : update.InitialOverdueDays.Value.ToString()));
            }
            if (update.WarningDays != old.WarningDays)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.WarningDaysChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.WarningDays == null ? string.Empty : old.WarningDays.Value.ToString(), update.WarningDays == null ? string.Empty : update.WarningDays.Value.ToString()));
            }
            if (update.OverdueIssues != old.OverdueIssues)
            {
                // The issue counters follow the same pattern as the day counters, each going to
                // its own builder method.
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.OverdueTimesIssuedsChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.OverdueIssues == null ? string.Empty : old.OverdueIssues.Value.ToString(), update.OverdueIssues == null ? string.Empty : update.OverdueIssues.Value.ToString()));
            }
            if (update.WarningIssues != old.WarningIssues)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.WarningTimesIssuedsChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.WarningIssues == null ? string.Empty : old.WarningIssues.Value.ToString(), update.WarningIssues == null ? string.Empty : update.WarningIssues.Value.ToString()));
            }
            if (update.OverdueUses != old.OverdueUses)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.OverdueUsesChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.OverdueUses == null ? string.Empty : old.OverdueUses.Value.ToString(), update.OverdueUses == null ? string.Empty : update.OverdueUses.Value.ToString()));
            }
            if (update.WarningUses != old.WarningUses)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.WarningUsesChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.WarningUses == null ? string.Empty : old.WarningUses.Value.ToString(), update.WarningUses == null ? string.Empty : update.WarningUses.Value.ToString()));
            }
            if (update.OverdueMaintCycles != old.OverdueMaintCycles)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.OverdueMaintenanceCyclesChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.OverdueMaintCycles == null ? string.Empty : old.OverdueMaintCycles.Value.ToString(), update.OverdueMaintCycles == null ? string.Empty : update.OverdueMaintCycles.Value.ToString()));
            }
            if (update.WarningMaintCycles != old.WarningMaintCycles)
            {
                log.Add(EventLog.DbChange.MasterMaintenanceLogBuilder.WarningMaintenanceCyclesChanged(info.LogTime, info.EmployeeId, update.MasterToolId, maintTypeName, old.WarningMaintCycles == null ? string.Empty : old.WarningMaintCycles.Value.ToString(), update.WarningMaintCycles == null ? string.Empty : update.WarningMaintCycles.Value.ToString()));
            }
            // The list is empty when nothing differs and the record already existed; the caller
            // gets entries in the order the checks run.
            return log;
        }
    }
}
