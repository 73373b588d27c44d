using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a device's pockets.
    /// </summary>
    public static class PocketLogBuilder
    {
        /// <summary>
        /// The pocket id goes into DataIDIs, with the drawer and the tool currently in the pocket,
        /// if any.
        /// </summary>
        public static WcfEventLog ToleranceChanged(DateTime? eventTime, int employeeId, int pocketId, int locationId, int parentLocationId, int? toolId, int drawer, string toleranceWas, string toleranceIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.PocketToleranceChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ToolId = toolId,
                Drawer = drawer,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                DataType = EventLogDataTypes.Pockets,
                DataIDIs = pocketId,
                Data = EventLog.FormatDataFieldForChange(toleranceWas, toleranceIs)
            };
        }
    }
}
