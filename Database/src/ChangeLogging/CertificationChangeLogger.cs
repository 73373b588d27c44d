using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// Logs a certification added or deleted, one entry per language of its name, and a changed
    /// PIN requirement. CertificationUpdater refuses renames, so there are none to log.
    /// </summary>
    public static class CertificationChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfCertification update, WcfCertification old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            if (old == null)
            {
                // A delete of a certification that was not stored changed nothing.
                if (!update.Delete && update.CustomText != null)
                {
                    foreach (var item in CustomTextChangeLogger.LogActiveStrings(update.CustomText))
                    {
                        logList.Add(CertificationLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, item.Language, item.NewText));
                    }
                }
            }
            else if (update.Delete)
            {
                if (old.CustomText != null)
                {
                    foreach (var item in CustomTextChangeLogger.LogActiveStrings(old.CustomText))
                    {
                        logList.Add(CertificationLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, item.Language, item.NewText));
                    }
                }
            }
            else if (update.PinRequired != old.PinRequired)
            {
                logList.Add(CertificationLogBuilder.PinRequiredChanged(info.LogTime, info.EmployeeId, update.Id, old.PinRequired, update.PinRequired));
            }
            return logList;
        }
    }
}
