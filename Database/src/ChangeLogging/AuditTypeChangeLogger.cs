using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// Logs an added audit type, a rename and each other changed setting. Deletes are logged by
    /// AuditTypeUpdater itself; a delete request carries the id only (no name), so it logs nothing
    /// here.
    /// </summary>
    public static class AuditTypeChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfAuditType update, WcfAuditType old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            if (update.Name == null)
            {
                return logList;
            }
            if (old == null)
            {
                logList.Add(AuditTypeLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.Name));
                return logList;
            }

            if (update.Name != old.Name)
            {
                logList.Add(AuditTypeLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, old.Name, update.Name));
            }
            void Setting(string name, object was, object now)
            {
                if (!Equals(was, now))
                    logList.Add(AuditTypeLogBuilder.SettingChanged(info.LogTime, info.EmployeeId, update.Id, name, was?.ToString(), now?.ToString()));
            }
            Setting(nameof(update.ConfirmationType), old.ConfirmationType, update.ConfirmationType);
            Setting(nameof(update.ToolType), old.ToolType, update.ToolType);
            Setting(nameof(update.DualUser), old.DualUser, update.DualUser);
            Setting(nameof(update.AssumeConfirm), old.AssumeConfirm, update.AssumeConfirm);
            Setting(nameof(update.OptionsSerialized), old.OptionsSerialized, update.OptionsSerialized);
            return logList;
        }
    }
}
