/*
 * Logs a single entry when a master tool's signature constants differ from the previous data,
 * recording only the master tool id and not the values.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;
using ToolControlSystem.EventLog.DbChange;

namespace Database.ChangeLogging
{
    public static class MasterToolsDataChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfMasterToolData update, WcfMasterToolData old, LogInfo info)
        {
            List<WcfEventLog> log = new List<WcfEventLog>();
            // With old null, old?. yields null, so a new record logs only if its constants are
            // non-null.
            if (update.SignatureConstants != old?.SignatureConstants)
            {
                log.Add(MasterToolsDataLogBuilder.SignatureConstantsChanged(info.LogTime, info.EmployeeId, update.MasterToolId));
            }

            return log;
        }        
    }
}
