/*
 * Translates maintenance-type saves into event-log entries, one per language of the type's custom
 * text. Creation logs each active string of the new text, and deletion logs each active string of
 * the stored text. An edit logs one name change for each language that CustomTextChangeLogger
 * reports as differing.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class MaintenanceTypeChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfMaintenanceType update, WcfMaintenanceType old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // if old is null, we know that it was just added:
            if (old == null)
            {
                // A new type without custom text logs nothing.
                if (update.CustomText != null)
                {
                    foreach (var customTextChangeInfo in CustomTextChangeLogger.LogActiveStrings(update.CustomText))
                    {
                        logList.Add(MaintenanceTypeLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, customTextChangeInfo.Language, customTextChangeInfo.NewText));   
                    }
                }
                old = new WcfMaintenanceType { CustomText = new WcfCustomText()};
            }
            else if (update.Delete)
            {
                if (old.CustomText != null)
                {
                    foreach (var customTextChangeInfo in CustomTextChangeLogger.LogActiveStrings(old.CustomText))
                    {
                        // For deletion, the text comes from the stored record's active strings,
                        // passed as the NewText of each change info.
                        logList.Add(MaintenanceTypeLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, customTextChangeInfo.Language, customTextChangeInfo.NewText)); 
                    }
                }
            }
            else
            {
                // Edits are compared only when both sides have custom text. If either is null, no
                // entry is produced.
                if (update.CustomText != null && old.CustomText != null)
                {
                    foreach (var customTextChangeInfo in CustomTextChangeLogger.LogChanges(update.CustomText, old.CustomText))
                    {
                        logList.Add(MaintenanceTypeLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, customTextChangeInfo.Language, customTextChangeInfo.OldText, customTextChangeInfo.NewText));
                    }
                }
            }
            return logList;
        }
    }
}
