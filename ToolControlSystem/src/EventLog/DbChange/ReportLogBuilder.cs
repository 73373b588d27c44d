/*
 * Builds audit-log entries for custom reports and returns each as a new WcfEventLog. Each entry
 * has DataType Reports, ParentSourceID at the root location and DataIDIs set to the report id,
 * with EventTime defaulting to DateTime.UtcNow. employeeId is stored as given, with no -1 mapping.
 * Added, Deleted and DataChanged write Data as the localized GUIStrings.Name label, " = " and the
 * report name. The two change methods pair old and new values through
 * EventLog.FormatDataFieldForChange.
 */
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Enums;

namespace ToolControlSystem.EventLog.DbChange
{
    public static class ReportLogBuilder
    {
        #region Added

        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int id, string name)
        {
            // With a name of "Sales", Data becomes the localized Name label followed by " =
            // Sales". A null name concatenates as an empty string, which leaves just the label and
            // " = ".
            return new WcfEventLog
            {
                Action = LogActions.CustomReportAdded,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Reports,
                DataIDIs = id,
                Data = GUIStrings.Name + " = " + name
            };
        }

        #endregion Added

        #region Deleted

        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int id, string name)
        {
            return new WcfEventLog
            {
                Action = LogActions.CustomReportDeleted,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Reports,
                DataIDIs = id,
                Data = GUIStrings.Name + " = " + name
            };
        }

        #endregion Deleted

        #region NameChanged

        /// <summary>
        /// The id goes only into DataIDIs and DataIDWas stays unset; the old and new names are
        /// carried entirely in Data, and DescriptionChanged follows the same pattern.
        /// </summary>
        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int id, string nameWas, string nameIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.CustomReportNameChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Reports,
                DataIDIs = id,
                Data = EventLog.FormatDataFieldForChange(nameWas, nameIs)
            };
        }

        #endregion NameChanged

        #region DescriptionChanged

        public static WcfEventLog DescriptionChanged(DateTime? eventTime, int employeeId, int id, string descriptionWas, string descriptionIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.CustomReportDescriptionChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Reports,
                DataIDIs = id,
                Data = EventLog.FormatDataFieldForChange(descriptionWas, descriptionIs)
            };
        }

        #endregion DescriptionChanged

        #region Data
        /// <summary>
        /// Data carries the report name in the same label form as Added, not the changed content,
        /// so the entry records that a change happened but not what it was.
        /// </summary>
        public static WcfEventLog DataChanged(DateTime? eventTime, int employeeId, int id, string name)
        {
            return new WcfEventLog
            {
                Action = LogActions.CustomReportDataChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                DataType = EventLogDataTypes.Reports,
                DataIDIs = id,
                Data = GUIStrings.Name + " = " + name
            };
        }
        #endregion Data
    }
}
