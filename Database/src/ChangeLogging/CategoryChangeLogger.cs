using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// Logs an added category and a rename. Deletes are logged by CategoryUpdater itself; a
    /// delete request carries an empty name, so it logs nothing here.
    /// </summary>
    public static class CategoryChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfCategory update, WcfCategory old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            if (string.IsNullOrEmpty(update.Name))
            {
                return logList;
            }
            if (old == null)
            {
                logList.Add(CategoryLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.Name));
            }
            else if (update.Name != old.Name)
            {
                logList.Add(CategoryLogBuilder.NameChanged(info.LogTime, info.EmployeeId, update.Id, old.Name, update.Name));
            }
            return logList;
        }
    }
}
