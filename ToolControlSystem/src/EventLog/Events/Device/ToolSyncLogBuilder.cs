using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.Events.Device
{
    /// <summary>
    /// Builds events for tool data changed while a device synchronizes its tools to the service.
    /// </summary>
    public static class ToolSyncLogBuilder
    {
        /// <summary>
        /// A unique field was cleared because the service already holds its value on another tool.
        /// That tool's id goes into DataIDIs and the field name, with its old value and the empty
        /// symbol, into Data. The device is recorded only when the tool sits in one of its pockets.
        /// </summary>
        public static WcfEventLog InfoClearedDueToConflict(DateTime? eventTime, int deviceLocationId, int homeLocationId, bool isInPocket, int toolId, int conflictingToolId, string fieldDescription, string clearedValue)
        {
            return new WcfEventLog
            {
                Action = LogActions.ToolInfoClearedDueToSyncConflict,
                EventTime = eventTime ?? DateTime.UtcNow,
                ToolId = toolId,
                LocationSourceID = homeLocationId,
                DeviceID = isInPocket ? deviceLocationId : (int?)null,
                DataType = EventLogDataTypes.ToolId,
                DataIDIs = conflictingToolId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(fieldDescription, clearedValue, EventLog.EMPTY_SYMBOL)
            };
        }
    }
}
