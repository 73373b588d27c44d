/*
 * Creates event log entries for three kinds of declined confirmation. Each public method fixes a
 * LogActions value and passes its other arguments unchanged to the private Create. Create lets the
 * supplied EventLogInfo build the entry and then sets the employee.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds entries for confirmations an employee declined while returning a tool issued to
    /// someone else. The work location, sublocation and work order are those of the earlier issue.
    /// </summary>
    public static class ToolConfirmationLogBuilder
    {
        /// <summary>
        /// EventLogInfo builds the entry from the earlier issue's tool, drawer, location, generic
        /// and work order data. EmployeeId is assigned afterwards, so the employeeId argument
        /// replaces whatever value the builder put there, and it may be null.
        /// </summary>
        private static WcfEventLog Create(LogActions action, EventLogInfo eventLogInfo, DateTime? eventTime, int? employeeId, int toolId, int toolHomeLocationId, int? drawerNumber, int? issuedLocationId, int? issuedGenericId, string workOrder)
        {
            // eventLogInfo must not be null, because a method is called on it here. One argument
            // slot is passed as null.
            var log = eventLogInfo.CreateEventLogForPreviouslyIssuedToolInDevice(action, eventTime, toolId, toolHomeLocationId, drawerNumber, issuedLocationId, null, issuedGenericId, workOrder);
            log.EmployeeId = employeeId;
            return log;
        }

        /// <summary>
        /// Differs from the other two only in the action it records.
        /// </summary>
        public static WcfEventLog ReturnOthersToolDeclined(EventLogInfo eventLogInfo, DateTime? eventTime, int? employeeId, int toolId, int toolHomeLocationId, int? drawerNumber, int? issuedLocationId, int? issuedGenericId, string workOrder)
            => Create(LogActions.OtherUserToolReturnDeclined, eventLogInfo, eventTime, employeeId, toolId, toolHomeLocationId, drawerNumber, issuedLocationId, issuedGenericId, workOrder);

        /// <summary>
        /// Same arguments as ReturnOthersToolDeclined, with a different action.
        /// </summary>
        public static WcfEventLog ToolInfoConfirmDeclined(EventLogInfo eventLogInfo, DateTime? eventTime, int? employeeId, int toolId, int toolHomeLocationId, int? drawerNumber, int? issuedLocationId, int? issuedGenericId, string workOrder)
            => Create(LogActions.ConfirmToolInfoDeclined, eventLogInfo, eventTime, employeeId, toolId, toolHomeLocationId, drawerNumber, issuedLocationId, issuedGenericId, workOrder);

        /// <summary>
        /// Same arguments as ReturnOthersToolDeclined, with a different action.
        /// </summary>
        public static WcfEventLog ToolScanConfirmDeclined(EventLogInfo eventLogInfo, DateTime? eventTime, int? employeeId, int toolId, int toolHomeLocationId, int? drawerNumber, int? issuedLocationId, int? issuedGenericId, string workOrder)
            => Create(LogActions.ConfirmToolScanDeclined, eventLogInfo, eventTime, employeeId, toolId, toolHomeLocationId, drawerNumber, issuedLocationId, issuedGenericId, workOrder);
    }
}
