/*
 * Builds audit records for changes to a tool's maintenance values. The five public methods each
 * pick a LogActions value. The counter methods pass the old and new values through as strings, and
 * the date methods first turn their nullable dates into text with FormatDate. All of them end in
 * Create, which files the entry under the tool's home location, marks DataIDIs as a maintenance
 * type id and builds Data from the type name and both values. Nothing is shared between calls.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a tool's maintenance counters and dates. The maintenance type id
    /// goes into DataIDIs and its name labels the change.
    /// </summary>
    public static class ToolMaintenancesLogBuilder
    {
        /// <summary>
        /// A null eventTime becomes DateTime.UtcNow. The labelled change text is built once here,
        /// so every maintenance entry has the same Data layout: type name, old value, new value.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int maintenanceTypeId, string maintenanceTypeName, string valueWas, string valueIs)
        {
            // DataType is fixed to maintenance types, so readers of DataIDIs can tell which kind
            // of id it holds.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ToolId = toolId,
                LocationSourceID = toolHomeLocationId,
                ParentSourceID = toolHomeParentId,
                DataType = EventLogDataTypes.MaintenanceTypes,
                DataIDIs = maintenanceTypeId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs)
            };
        }

        /// <summary>
        /// Dates are written as short dates; a missing date is the empty symbol.
        /// </summary>
        private static string FormatDate(DateTime? date) => date?.ToShortDateString() ?? EventLog.EMPTY_SYMBOL;

        /// <summary>
        /// Cycle counts arrive as strings already formatted by the caller and are not parsed or
        /// checked here.
        /// </summary>
        public static WcfEventLog ToolCyclesChanged(DateTime? eventTime, int employeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int maintenanceTypeId, string maintenanceTypeName, string cyclesWas, string cyclesIs)
            => Create(LogActions.ToolMaintenanceCyclesChanged, eventTime, employeeId, toolId, toolHomeLocationId, toolHomeParentId, maintenanceTypeId, maintenanceTypeName, cyclesWas, cyclesIs);

        /// <summary>
        /// Same shape as ToolCyclesChanged; only the action and the meaning of the values differ.
        /// </summary>
        public static WcfEventLog ToolUsesChanged(DateTime? eventTime, int employeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int maintenanceTypeId, string maintenanceTypeName, string usesWas, string usesIs)
            => Create(LogActions.ToolMaintenanceUsesChanged, eventTime, employeeId, toolId, toolHomeLocationId, toolHomeParentId, maintenanceTypeId, maintenanceTypeName, usesWas, usesIs);

        /// <summary>
        /// Issue counts, like the other counters, are taken as caller-formatted strings.
        /// </summary>
        public static WcfEventLog ToolTimesIssuedsChanged(DateTime? eventTime, int employeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int maintenanceTypeId, string maintenanceTypeName, string issuesWas, string issuesIs)
            => Create(LogActions.ToolMaintenanceTimesIssuedChanged, eventTime, employeeId, toolId, toolHomeLocationId, toolHomeParentId, maintenanceTypeId, maintenanceTypeName, issuesWas, issuesIs);

        /// <summary>
        /// Both dates go through FormatDate. For example, a null dueDateWas and a set dueDateIs
        /// give the empty symbol as the old value and a short date as the new one.
        /// ToShortDateString follows the current culture, so the date text depends on the machine's
        /// culture settings.
        /// </summary>
        public static WcfEventLog ToolDateDueChanged(DateTime? eventTime, int employeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int maintenanceTypeId, string maintenanceTypeName, DateTime? dueDateWas, DateTime? dueDateIs)
            => Create(LogActions.ToolMaintenanceDateDueChanged, eventTime, employeeId, toolId, toolHomeLocationId, toolHomeParentId, maintenanceTypeId, maintenanceTypeName, FormatDate(dueDateWas), FormatDate(dueDateIs));

        /// <summary>
        /// Uses the same date formatting and null handling as ToolDateDueChanged.
        /// </summary>
        public static WcfEventLog ToolDateLastMaintenanceChanged(DateTime? eventTime, int employeeId, int toolId, int toolHomeLocationId, int toolHomeParentId, int maintenanceTypeId, string maintenanceTypeName, DateTime? dateWas, DateTime? dateIs)
            => Create(LogActions.ToolMaintenanceDateLastMaintenanceChanged, eventTime, employeeId, toolId, toolHomeLocationId, toolHomeParentId, maintenanceTypeId, maintenanceTypeName, FormatDate(dateWas), FormatDate(dateIs));
    }
}
