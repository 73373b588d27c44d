/*
 * Builds event log records for an employee's PIN through one private factory. The factory sets the
 * acting employee, the affected employee and that employee's home location. No Data is ever set,
 * so added, deleted and changed differ only in action.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for an employee's PIN. The PIN itself is never written.
    /// </summary>
    public static class EmployeePinLogBuilder
    {
        /// <summary>
        /// The parameter list has no data argument, so the PIN cannot reach the record. A null
        /// eventTime becomes the current UTC time.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = affectedEmployeeId,
                ParentAffEmpID = homeLocationId
            };
        }

        /// <summary>
        /// Added, Deleted and Changed are one-line wrappers, each passing its own action.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId) => Create(LogActions.EmployeePinAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId);
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId) => Create(LogActions.EmployeePinDeleted, eventTime, employeeId, affectedEmployeeId, homeLocationId);
        public static WcfEventLog Changed(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId) => Create(LogActions.EmployeePinChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId);
    }
}
