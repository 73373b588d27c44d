/*
 * Logs creation or deletion of a location template. Any other edit to an existing template
 * produces no entry.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class LocationTemplateChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfTemplateUpdate update, WcfTemplateUpdate old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // if old is null, we know that it was just added:
            if (old == null)
            {
	            logList.Add(LocationTemplateLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.Name));
                old = new WcfTemplateUpdate() {Id = update.Id};
            }
            else if (update.Delete)
            {
	            // The deletion entry takes the template name from the stored record, not from the
	            // update.
	            logList.Add(LocationTemplateLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, old.Name));
            }
            return logList;
        }

    }
}
