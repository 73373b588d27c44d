/*
 * Produces event-log entries for a local file server record from its new and previous state,
 * covering add, delete, path and notes.
 */
using System.Collections.Generic;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class LocalFileServerChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfLocalFileServer update, WcfLocalFileServer old, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            if (old == null)
            {
                logList.Add(LocalFileServerLogBuilder.Added(info.LogTime, info.EmployeeId, update.Id, update.ServerPath));
                // The baseline copies Id and path, so a new server never logs a path change. Notes
                // that differ from the baseline's unset value are logged.
                old = new WcfLocalFileServer {Id = update.Id, ServerPath = update.ServerPath};
            }
            else if (update.Delete)
            {
                logList.Add(LocalFileServerLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.Id, update.ServerPath));
            }
            // These comparisons also run for a delete request. A delete whose path or notes differ
            // from the stored ones adds those entries after the deletion.
            if (update.ServerPath != old.ServerPath)
            {
                logList.Add(LocalFileServerLogBuilder.PathChanged(info.LogTime,info.EmployeeId, update.Id, update.ServerPath));
            }
            if (update.Notes != old.Notes)
            {
                logList.Add(LocalFileServerLogBuilder.NotesChanged(info.LogTime, info.EmployeeId, update.Id, update.Notes));
            }
            return logList;
        }

    }
}
