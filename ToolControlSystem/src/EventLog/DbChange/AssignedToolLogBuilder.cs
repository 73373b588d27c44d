/*
 * Builds event log records for an employee being assigned to a tool or removed from it. Both
 * public methods forward to one private factory and differ only in the action they pass. The two
 * records therefore share a layout: the acting employee, the assigned employee as the affected
 * employee, the tool id, and the tool's home location and parent as the source fields.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for employees assigned to or removed from a tool; the assigned
    /// employee is the affected employee.
    /// </summary>
    public static class AssignedToolLogBuilder
    {
        /// <summary>
        /// A null eventTime becomes the current UTC time at the moment the record is built, not
        /// when it is written. Data stays unset because every detail goes into id fields.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int assignedEmployeeId, int toolId, int toolHomeLocationId, int toolHomeParentId)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = assignedEmployeeId,
                ToolId = toolId,
                LocationSourceID = toolHomeLocationId,
                ParentSourceID = toolHomeParentId
            };
        }

        /// <summary>
        /// The assigned employee is passed through as AffectedEmployeeId, so lookups by affected
        /// employee find both assignment and removal.
        /// </summary>
        public static WcfEventLog EmployeeAssigned(DateTime? eventTime, int employeeId, int assignedEmployeeId, int toolId, int toolHomeLocationId, int toolHomeParentId)
            => Create(LogActions.AssignedToolEmployeeAssigned, eventTime, employeeId, assignedEmployeeId, toolId, toolHomeLocationId, toolHomeParentId);

        /// <summary>
        /// Same record as EmployeeAssigned with only the action changed, so an assign and a removal
        /// for the same tool can be paired by ToolId and AffectedEmployeeId.
        /// </summary>
        public static WcfEventLog EmployeeRemoved(DateTime? eventTime, int employeeId, int assignedEmployeeId, int toolId, int toolHomeLocationId, int toolHomeParentId)
            => Create(LogActions.AssignedToolEmployeeRemoved, eventTime, employeeId, assignedEmployeeId, toolId, toolHomeLocationId, toolHomeParentId);
    }
}
