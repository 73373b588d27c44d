using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the default master tool chosen for a part number.
    /// </summary>
    public static class DefaultToolLogBuilder
    {
        /// <summary>
        /// The master tool ids go into DataIDWas and DataIDIs and the part number into Data.
        /// </summary>
        public static WcfEventLog MasterDefaultChanged(DateTime? eventTime, int employeeId, string partNumber, int masterToolIdWas, int masterToolIdIs)
        {
            var log = RootLogBuilder.Create(LogActions.DefaultToolMasterDefaultChanged, eventTime, employeeId, EventLogDataTypes.MasterToolId, masterToolIdIs, partNumber);
            log.DataIDWas = masterToolIdWas;
            return log;
        }
    }
}
