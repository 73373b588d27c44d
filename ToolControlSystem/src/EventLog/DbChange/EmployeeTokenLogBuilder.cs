/*
 * Builds event log records for an employee's API token through one private factory. Unlike the
 * other employee builders, it files every entry under EventLog.ROOT_LOCATION_ID rather than a home
 * location. Add and Update join the two validity strings into Data, and Delete leaves Data null.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for an employee's API token. Only the validity period is written, as
    /// "from - to"; the token itself never is.
    /// </summary>
    public static class EmployeeTokenLogBuilder
    {
        /// <summary>
        /// ParentSourceID is fixed to the root location, so callers pass no location.
        /// tokenEmployeeId becomes the affected employee.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int tokenEmployeeId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = tokenEmployeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                Data = data
            };
        }

        /// <summary>
        /// The strings are joined as given, with no parsing or formatting. notBefore "A" and
        /// expires "B" give "A - B", and a null string joins as empty, giving " - B".
        /// </summary>
        public static WcfEventLog Add(DateTime? eventTime, int employeeId, int tokenEmployeeId, string notBefore, string expires)
            => Create(LogActions.EmployeeTokenAdded, eventTime, employeeId, tokenEmployeeId, notBefore + " - " + expires);

        /// <summary>
        /// Same Data layout as Add, so an add and a later update can be compared as text.
        /// </summary>
        public static WcfEventLog Update(DateTime? eventTime, int employeeId, int tokenEmployeeId, string notBefore, string expires)
            => Create(LogActions.EmployeeTokenUpdated, eventTime, employeeId, tokenEmployeeId, notBefore + " - " + expires);

        /// <summary>
        /// No validity period is passed, so Data stays null.
        /// </summary>
        public static WcfEventLog Delete(DateTime? eventTime, int employeeId, int tokenEmployeeId)
            => Create(LogActions.EmployeeTokenDeleted, eventTime, employeeId, tokenEmployeeId);
    }
}
