/*
 * Compares an incoming automation update with the stored copy (null when there is none) and
 * returns the event-log entries describing the difference, each stamped with the time and employee
 * from LogInfo. A delete outranks every other field, and a new automation yields one Added entry
 * with no setting entries.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// Logs an automation added or deleted, a rename and a changed trigger, condition or action.
    /// </summary>
    public static class AutomationChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfAutomation update, WcfAutomation old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // The delete flag is tested before old is checked for null, so a delete of an unknown
            // automation returns an empty list instead of being logged as an add.
            if (update.Delete)
            {
                // A delete of an automation that was not stored changed nothing.
                if (old != null)
                    logList.Add(AutomationLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, old.Name));
                return logList;
            }
            if (old == null)
            {
                logList.Add(AutomationLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.Name));
                return logList;
            }

            if (update.Name != old.Name)
            {
                logList.Add(AutomationLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, old.Name, update.Name));
            }
            void Setting(string name, string was, string now)
            {
                if (was != now)
                    logList.Add(AutomationLogBuilder.SettingChanged(info.LogTime, info.EmployeeId, update.Id, name, was, now));
            }
            // TriggerAction is compared through ToString, so its entry holds the enum names. The
            // two serialized fields are compared as raw strings, so any textual difference is
            // logged.
            Setting(nameof(update.TriggerAction), old.TriggerAction.ToString(), update.TriggerAction.ToString());
            Setting(nameof(update.ConditionalSerialized), old.ConditionalSerialized, update.ConditionalSerialized);
            Setting(nameof(update.ActionSerialized), old.ActionSerialized, update.ActionSerialized);
            return logList;
        }
    }
}
