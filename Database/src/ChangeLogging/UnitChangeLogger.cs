/*
 * Logs the creation or deletion of a unit, with one entry per active custom-text string that
 * CustomTextChangeLogger yields. A null `old` means the unit was added, and the new text is
 * logged. A set Delete flag logs the old text as deleted. Any other change returns an empty list.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class UnitChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfUnit update, WcfUnit old, LogInfo info)
        {
            List<WcfEventLog> eventLogs = new List<WcfEventLog>();

            // The added case is checked first, so a new unit is logged as added even if its Delete
            // flag is set.
            if(old == null)
            {
                if(update.CustomText != null)
                {
                    foreach (var item in CustomTextChangeLogger.LogActiveStrings(update.CustomText))
                    {
                        eventLogs.Add(ToolControlSystem.EventLog.DbChange.UnitLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, item.Language, item.NewText));
                    }
                }
            }
            else if (update.Delete)
            {
                // Deleted entries take their text from the stored unit, because that is the text
                // being removed. They still use update.Id.
                if (old.CustomText != null)
                {
                    foreach (var item in CustomTextChangeLogger.LogActiveStrings(old.CustomText))
                    {
                        eventLogs.Add(ToolControlSystem.EventLog.DbChange.UnitLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, item.Language, item.NewText));
                    }
                }
            }

            return eventLogs;
        }
    }
}
