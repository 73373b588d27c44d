/*
 * Logs changes to reports that have no owner; an owned report returns an empty list at once. A
 * deletion logs only Deleted. Otherwise Added is logged when the report is new or had an owner
 * before, and then name, description and data are compared.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.EventLog;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class ReportChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfReport update, WcfReport old, LogInfo info)
        {
            var logs = new List<WcfEventLog>();
            if (update.Owner.HasValue) return logs;
            if (update.Delete)
            {
                logs.Add(ReportLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, update.Name));
                return logs;
            }

            // Owner is always null at this point, so the condition reduces to old being null or
            // old having an owner.
            if (update.Owner == null && (old == null || old.Owner != null))
            {
                logs.Add(ReportLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.Name));
                // For a new report the placeholder has an empty name and description, so any
                // non-empty name or description is also logged as changed after Added.
                if (old == null) old = new WcfReport(update.Id, string.Empty, string.Empty, update.ReportType, update.Owner, string.Empty, false);
            }

            // Comparisons ignore case, so a rename that changes only letter case logs nothing.
            if (!update.Name.Equals(old.Name, StringComparison.OrdinalIgnoreCase))
            {
                logs.Add(ReportLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, old.Name, update.Name));
            }

            if (!update.Description.Equals(old.Description, StringComparison.OrdinalIgnoreCase))
            {
                logs.Add(ReportLogBuilder.DescriptionChanged(info.LogTime, info.EmployeeId, update.Id, old.Description,
                    update.Description));
            }

            // Data is compared only when both sides have it; a change to or from null is not
            // logged.
            if (update.Data != null && old.Data != null && !update.Data.Equals(old.Data, StringComparison.OrdinalIgnoreCase))
            {
                logs.Add(ReportLogBuilder.DataChanged(info.LogTime, info.EmployeeId, update.Id, update.Name));
            }

            return logs;
        }
    }
}
