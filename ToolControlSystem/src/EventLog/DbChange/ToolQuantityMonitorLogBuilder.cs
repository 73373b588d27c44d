/*
 * Builds records for changes to the four stock thresholds kept for a master tool at a location.
 * Each public method picks a LogActions value and hands the old and new decimals to Create. Create
 * files the entry under the given location, not a tool home, and sets no ToolId. It writes both
 * values as text into Data. No state is shared between calls.
 */
using System;
using System.Globalization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the stock levels watched for a master tool at a location. The
    /// master tool id goes into DataIDIs; a missing level is written as the empty symbol.
    /// </summary>
    public static class ToolQuantityMonitorLogBuilder
    {
        /// <summary>
        /// Values are formatted with the invariant culture, so 2.5 is always written "2.5", even
        /// where the current culture uses a comma as the decimal separator. A null value becomes
        /// EMPTY_SYMBOL, so a threshold that was unset before, changing to 10, gives the empty
        /// symbol followed by "10". A null eventTime becomes DateTime.UtcNow.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int masterToolId, int locationId, int parentLocationId, decimal? valueWas, decimal? valueIs)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                DataType = EventLogDataTypes.MasterToolId,
                DataIDIs = masterToolId,
                Data = EventLog.FormatDataFieldForChange(
                    valueWas?.ToString(CultureInfo.InvariantCulture) ?? EventLog.EMPTY_SYMBOL,
                    valueIs?.ToString(CultureInfo.InvariantCulture) ?? EventLog.EMPTY_SYMBOL)
            };
        }

        /// <summary>
        /// The minimum stock level; the same formatting applies to all four thresholds.
        /// </summary>
        public static WcfEventLog MinimumChanged(DateTime? eventTime, int employeeId, int masterToolId, int locationId, int parentLocationId, decimal? minimumWas, decimal? minimumIs)
            => Create(LogActions.ToolQuantityMonitorMinimumChanged, eventTime, employeeId, masterToolId, locationId, parentLocationId, minimumWas, minimumIs);

        /// <summary>
        /// The maximum stock level; only the action differs from MinimumChanged.
        /// </summary>
        public static WcfEventLog MaximumChanged(DateTime? eventTime, int employeeId, int masterToolId, int locationId, int parentLocationId, decimal? maximumWas, decimal? maximumIs)
            => Create(LogActions.ToolQuantityMonitorMaximumChanged, eventTime, employeeId, masterToolId, locationId, parentLocationId, maximumWas, maximumIs);

        /// <summary>
        /// The reorder point; a null on either side is written as the empty symbol.
        /// </summary>
        public static WcfEventLog ReorderPointChanged(DateTime? eventTime, int employeeId, int masterToolId, int locationId, int parentLocationId, decimal? reorderPointWas, decimal? reorderPointIs)
            => Create(LogActions.ToolQuantityMonitorReorderPointChanged, eventTime, employeeId, masterToolId, locationId, parentLocationId, reorderPointWas, reorderPointIs);

        /// <summary>
        /// The reorder quantity; it has the same formatting and null handling as the other
        /// thresholds.
        /// </summary>
        public static WcfEventLog ReorderQuantityChanged(DateTime? eventTime, int employeeId, int masterToolId, int locationId, int parentLocationId, decimal? reorderQuantityWas, decimal? reorderQuantityIs)
            => Create(LogActions.ToolQuantityMonitorReorderQuantityChanged, eventTime, employeeId, masterToolId, locationId, parentLocationId, reorderQuantityWas, reorderQuantityIs);
    }
}
