/*
 * Builds event log records for an employee's login access through one private factory. The factory
 * sets the acting employee, the affected employee and that employee's home location. Data stays
 * null in all three entries, so only the action tells them apart.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for an employee's login access. The password itself is never written.
    /// </summary>
    public static class EmployeeAccessLogBuilder
    {
        /// <summary>
        /// No data parameter exists, so nothing from the login can reach the log. A null eventTime
        /// becomes the current UTC time.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId)
        {
            // The home location goes into ParentAffEmpID, in the same way as the other employee
            // builders.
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
        /// Each method passes its own action; the records are otherwise identical.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId) => Create(LogActions.EmployeeAccessAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId);
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId) => Create(LogActions.EmployeeAccessDeleted, eventTime, employeeId, affectedEmployeeId, homeLocationId);
        public static WcfEventLog PasswordChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId) => Create(LogActions.EmployeeAccessPasswordChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId);
    }
}
