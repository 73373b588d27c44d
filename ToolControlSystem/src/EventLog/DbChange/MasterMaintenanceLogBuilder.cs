/*
 * Turns changes to a master tool's maintenance settings into audit entries. Every public method
 * calls the private Create with its own action and a Data text. Create fixes ParentSourceID to
 * EventLog.ROOT_LOCATION_ID and types DataIDIs as a master tool id. Adds and deletes store the
 * bare maintenance type name. Each threshold change instead wraps old and new values, labelled
 * with that name, through FormatDataFieldForChangeWithLabel. Values arrive as strings, so any
 * number formatting is done by the caller.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a master tool's maintenance settings. Entries are filed under the
    /// root location with the master tool id in DataIDIs; the maintenance type name labels each
    /// change.
    /// </summary>
    public static class MasterMaintenanceLogBuilder
    {
        /// <summary>
        /// No source, destination or device id is set, and the only location filed is the root
        /// location constant. A null eventTime becomes the current UTC time.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int masterToolId, string data)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.MasterToolId,
                DataIDIs = masterToolId,
                Data = data
            };
        }

        /// <summary>
        /// Data is the bare type name here, not a labelled pair, so Added and Deleted entries read
        /// differently from changes.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName)
            => Create(LogActions.MasterMaintenanceAdded, eventTime, employeeId, masterToolId, maintenanceTypeName);

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName)
            => Create(LogActions.MasterMaintenanceDeleted, eventTime, employeeId, masterToolId, maintenanceTypeName);

        /// <summary>
        /// For example, overdue days changed from "30" to "45" gives Data labelled with the type
        /// name around "30" and "45". The strings are written exactly as passed.
        /// </summary>
        public static WcfEventLog OverdueDaysChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceOverdueDaysChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        /// <summary>
        /// The initial overdue days get their own action, separate from OverdueDaysChanged, so the
        /// two settings can be told apart.
        /// </summary>
        public static WcfEventLog InitialOverdueDaysChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceInitialOverdueDaysChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        /// <summary>
        /// Warning thresholds have their own actions, separate from the matching overdue ones.
        /// </summary>
        public static WcfEventLog WarningDaysChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceWarningDaysChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        /// <summary>
        /// Threshold counted in times issued; the action is named
        /// MasterMaintenanceOverdueTimesIssuedChanged.
        /// </summary>
        public static WcfEventLog OverdueTimesIssuedsChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceOverdueTimesIssuedChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        public static WcfEventLog WarningTimesIssuedsChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceWarningTimesIssuedChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        /// <summary>
        /// Threshold counted in uses; it follows the same labelled was/is shape as the others.
        /// </summary>
        public static WcfEventLog OverdueUsesChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceOverdueUsesChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        public static WcfEventLog WarningUsesChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceWarningUsesChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        /// <summary>
        /// Threshold counted in maintenance cycles; the action is
        /// MasterMaintenanceOverdueCyclesChanged.
        /// </summary>
        public static WcfEventLog OverdueMaintenanceCyclesChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceOverdueCyclesChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));

        /// <summary>
        /// Warning counterpart for cycles, logged under MasterMaintenanceWarningCyclesChanged.
        /// </summary>
        public static WcfEventLog WarningMaintenanceCyclesChanged(DateTime? eventTime, int employeeId, int masterToolId, string maintenanceTypeName, string valueWas, string valueIs)
            => Create(LogActions.MasterMaintenanceWarningCyclesChanged, eventTime, employeeId, masterToolId, EventLog.FormatDataFieldForChangeWithLabel(maintenanceTypeName, valueWas, valueIs));
    }
}
