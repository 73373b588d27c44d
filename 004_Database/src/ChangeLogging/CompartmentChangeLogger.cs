using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
    /// <summary>
    /// The event log has no entries for compartment changes, so none are made.
    /// </summary>
    public static class CompartmentChangeLogger
    {
        public static List<WcfEventLog> LogChanges(this WcfCompartmentUpdate update, WcfCompartment old, EventLogInfo eventLogInfo, DateTime? logTime)
        {
            return new List<WcfEventLog>();
        }
    }
}
