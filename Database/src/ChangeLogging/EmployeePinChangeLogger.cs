/*
 * Derives employee PIN event-log entries (added, deleted or changed) from the new and previous PIN
 * records. The home location id for the entries is supplied by the caller, and hash and salt
 * values are never passed to the log.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class EmployeePinChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfEmployeePin update, WcfEmployeePin old, int employeeHomeLocationId, LogInfo info)
        {
            var logList = new List<WcfEventLog>();
            // if old is null, we know that it was just added:
            if (old == null)
            {
                // A delete request for a PIN that did not exist yields an empty list.
                if (update.Delete)
                {
                    return logList;
                }
                logList.Add(EmployeePinLogBuilder.Added(info.LogTime, info.EmployeeId, update.EmployeeId, employeeHomeLocationId));
            }
            else
            {
                if (update.Delete)
                {
                    logList.Add(EmployeePinLogBuilder.Deleted(info.LogTime, info.EmployeeId, update.EmployeeId, employeeHomeLocationId));
                }
                else
                {
                    // A difference in either hash or salt counts as a PIN change. A non-deleting
                    // update with both equal logs nothing.
                    if (update.Hash != old.Hash || update.Salt != old.Salt)
                    {
                        logList.Add(EmployeePinLogBuilder.Changed(info.LogTime, info.EmployeeId, update.EmployeeId, employeeHomeLocationId));
                       
                    }
                }
            }

            return logList;
        }



    }
}
