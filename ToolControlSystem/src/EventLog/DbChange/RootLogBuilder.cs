using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Shared layout for entries about system-wide items that belong to no location: they are filed
    /// under the root location with the item's id in DataIDIs, and a null event time becomes the
    /// current UTC time.
    /// </summary>
    internal static class RootLogBuilder
    {
        internal static WcfEventLog Create(LogActions action, DateTime? eventTime, int? employeeId, EventLogDataTypes dataType, int? dataId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = dataType,
                DataIDIs = dataId,
                Data = data
            };
        }

        /// <summary>
        /// A link of the item to another one added or removed; the other is named in Data as
        /// "type = id".
        /// </summary>
        internal static WcfEventLog CreateLink(LogActions action, DateTime? eventTime, int? employeeId, EventLogDataTypes dataType, int dataId, EventLogDataTypes linkType, int linkId)
            => Create(action, eventTime, employeeId, dataType, dataId, EventLog.FormatDataFieldForNameWithLabel(linkType.ToString(), linkId.ToString()));
    }
}
