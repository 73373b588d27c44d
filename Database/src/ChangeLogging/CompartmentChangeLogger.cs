using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.EventLog.Events.Device;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// Logs a compartment added or deleted and a tool put into or taken out of it, as device
    /// events of the given event info.
    /// </summary>
    public static class CompartmentChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfCompartmentUpdate update, WcfCompartment old, EventLogInfo eventLogInfo, DateTime? logTime)
        {
            var logList = new List<WcfEventLog>();
            if (update.IsDeleting)
            {
                // A delete of a compartment that was not stored changed nothing.
                if (old != null)
                    logList.Add(CompartmentLogBuilder.Deleted(logTime, old, eventLogInfo));
            }
            else if (old == null)
            {
                logList.Add(CompartmentLogBuilder.Added(logTime, update, eventLogInfo));
            }
            else if (update.ToolID != old.ToolID)
            {
                logList.Add(CompartmentLogBuilder.ToolChanged(logTime, update, old.ToolID, eventLogInfo));
            }
            return logList;
        }
    }
}
