/*
 * Builds records for a child tool added to or removed from a parent tool. The two public methods
 * differ only in their LogActions value, and both delegate to Create with the same arguments. No
 * state is kept.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for tools added to or removed from a kit tool. The kit is the tool of
    /// the entry and the child tool id goes into DataIDIs.
    /// </summary>
    public static class ToolParentChildLogBuilder
    {
        /// <summary>
        /// The parent tool is the tool of the entry, and the child tool goes into DataIDIs, typed
        /// as a tool id. An optional generic location goes into LocationGenericID and stays null
        /// when none is given. A null eventTime becomes DateTime.UtcNow.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int parentToolId, int childToolId, int? locationGenericsId, int toolHomeLocationId, int toolHomeParentId)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ToolId = parentToolId,
                LocationSourceID = toolHomeLocationId,
                ParentSourceID = toolHomeParentId,
                LocationGenericID = locationGenericsId,
                DataType = EventLogDataTypes.ToolId,
                DataIDIs = childToolId
            };
        }

        /// <summary>
        /// The home location and parent passed here are filed as the source location.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int parentToolId, int childToolId, int? locationGenericsId, int toolHomeLocationId, int toolHomeParentId)
            => Create(LogActions.ToolParentChildAdded, eventTime, employeeId, parentToolId, childToolId, locationGenericsId, toolHomeLocationId, toolHomeParentId);

        /// <summary>
        /// Mirrors Added; only the action differs.
        /// </summary>
        public static WcfEventLog Removed(DateTime? eventTime, int employeeId, int parentToolId, int childToolId, int? locationGenericsId, int toolHomeLocationId, int toolHomeParentId)
            => Create(LogActions.ToolParentChildRemoved, eventTime, employeeId, parentToolId, childToolId, locationGenericsId, toolHomeLocationId, toolHomeParentId);
    }
}
