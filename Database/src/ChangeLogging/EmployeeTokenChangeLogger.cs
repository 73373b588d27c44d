/*
 * Maps an employee token save to exactly one event-log entry: delete when the token is flagged
 * deleted, add when there was no previous token, otherwise update.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    public static class EmployeeTokenChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfEmployeeToken token, WcfEmployeeToken old, LogInfo logInfo)
        {
            var logList = new List<WcfEventLog>();
            // The deleted flag is checked first, so a deletion is logged even when old is null.
            if (token.IsDeleted)
            {
                logList.Add(EmployeeTokenLogBuilder.Delete(logInfo.LogTime, logInfo.EmployeeId, token.EmployeeId));
            }
            else if (old == null)
            {
                // The validity window is logged as the default string form of both dates. An
                // update logs one entry even if nothing differs, since old is never compared.
                logList.Add(EmployeeTokenLogBuilder.Add(logInfo.LogTime, logInfo.EmployeeId, token.EmployeeId, token.NotBeforeDateTime.ToString(), token.ExpiresDateTime.ToString()));
            }
            else
            {
                logList.Add(EmployeeTokenLogBuilder.Update(logInfo.LogTime, logInfo.EmployeeId, token.EmployeeId, token.NotBeforeDateTime.ToString(), token.ExpiresDateTime.ToString()));
            }
            return logList;
        }
    }
}
