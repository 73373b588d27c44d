/*
 * Builds audit-log entries for scheduled reports and returns each as a new WcfEventLog. Unlike the
 * profile and report builders, every method takes LocationSourceID and ParentSourceID from its
 * arguments instead of the root location. Each entry also records the acting employee together
 * with a nullable destination employee in AffectedEmployeeId and a nullable destination group in
 * GroupID. DataType is ScheduledReports and DataIDIs is the scheduled report's id throughout, with
 * EventTime defaulting to DateTime.UtcNow. Data is either the plain description or a string from
 * one of EventLog's formatting helpers, and calls share no state.
 */
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Enums;

namespace ToolControlSystem.EventLog.DbChange
{
    public static class ScheduledReportLogBuilder
    {
        #region Added

        /// <summary>
        /// Records the added report's description along with its ids, like every other method in
        /// this class.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription)
        {
            // EmployeeId holds the actor. destEmployeeId and destGroupId are copied as they are
            // into AffectedEmployeeId and GroupID, so a null destination stays null in the entry.
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportAdded,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = scheduledReportDescription
            };
        }

        #endregion Added

        #region Deleted

        /// <summary>
        /// This sets the same fields as Added with a different action code, and Data is again the
        /// bare description.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportDeleted,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = scheduledReportDescription
            };
        }

        #endregion Deleted

        #region AttachmentTypeChanged

        /// <summary>
        /// Data comes from FormatDataFieldForChangeWithLabel, with the description as the label
        /// followed by the old and new attachment types. One entry therefore identifies the report
        /// and shows both values. TimeChanged, LanguageChanged, ReportChanged and
        /// DateTimeFormatChanged build Data the same way.
        /// </summary>
        public static WcfEventLog AttachmentTypeChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription, string attachmentTypeWas, string attachmentTypeIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportAttachmentTypeChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(scheduledReportDescription, attachmentTypeWas, attachmentTypeIs)
            };
        }

        #endregion AttachmentTypeChanged

        #region TimeChanged

        /// <summary>
        /// Times arrive as strings and are passed to the formatter untouched, so the log shows
        /// whatever text form the caller chose.
        /// </summary>
        public static WcfEventLog TimeChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription, string timeWas, string timeIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportTimeChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(scheduledReportDescription, timeWas, timeIs)
            };
        }

        #endregion TimeChanged

        #region DescriptionChanged

        /// <summary>
        /// This uses the two-argument FormatDataFieldForNameWithLabel, with the old description in
        /// its label slot and the new one in its name slot. No separate description label is added
        /// to Data.
        /// </summary>
        public static WcfEventLog DescriptionChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string descriptionWas, string descriptionIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportDescriptionChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForNameWithLabel(descriptionWas, descriptionIs)
            };
        }

        #endregion DescriptionChanged

        #region LocationIdChanged

        /// <summary>
        /// The locationId argument sets LocationSourceID, as in every other method, independently
        /// of locationIdWas and locationIdIs. Those two strings go into
        /// FormatDataFieldForNameWithLabel's label and name slots, and Data carries no description
        /// of the scheduled report.
        /// </summary>
        public static WcfEventLog LocationIdChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string locationIdWas, string locationIdIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportLocationIdChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForNameWithLabel(locationIdWas, locationIdIs)
            };
        }

        #endregion LocationIdChanged

        #region DestAdded

        /// <summary>
        /// Parameter order differs from most of the class, because the destination group comes
        /// before the destination employee. Positional callers must therefore not reuse an argument
        /// list from Added. The new destination's values go into GroupID and AffectedEmployeeId.
        /// </summary>
        public static WcfEventLog DestAdded(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destGroupIdIs, int? destEmployeeIdIs, int scheduledReportId, string scheduledReportDescription)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportDestAdded,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeIdIs,
                GroupID = destGroupIdIs,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = scheduledReportDescription
            };
        }

        #endregion DestAdded

        #region DestRemoved

        /// <summary>
        /// This uses the same group-before-employee order as DestAdded. It stores the removed
        /// destination in the same GroupID and AffectedEmployeeId fields that DestAdded fills with
        /// the new one, so only the action code tells an addition from a removal.
        /// </summary>
        public static WcfEventLog DestRemoved(DateTime? eventTime,
            int locationId,
            int parentLocId,
            int employeeId,
            int? destGroupIdWas,
            int? destEmployeeIdWas,
            int scheduledReportId,
            string scheduledReportDescription)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportDestRemoved,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeIdWas,
                GroupID = destGroupIdWas,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = scheduledReportDescription
            };
        }

        #endregion DestRemoved

        #region LanguageChanged

        /// <summary>
        /// The old and new languages are strings passed to the change-with-label formatter after
        /// the description, in the same order as AttachmentTypeChanged.
        /// </summary>
        public static WcfEventLog LanguageChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription, string languageWas, string languageIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportLanguageChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(scheduledReportDescription, languageWas, languageIs)
            };
        }

        #endregion LanguageChanged

        #region ReportChanged

        /// <summary>
        /// reportWas and reportIs are plain strings. The only numeric id recorded is
        /// scheduledReportId in DataIDIs, so no id is stored for either report value.
        /// </summary>
        public static WcfEventLog ReportChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription, string reportWas, string reportIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportReportChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(scheduledReportDescription, reportWas, reportIs)
            };
        }

        #endregion ReportChanged

        #region DateTimeFormatChanged

        /// <summary>
        /// formatWas and formatIs are passed second and third, as in every
        /// FormatDataFieldForChangeWithLabel call in this class; swapping them would show the
        /// change backwards in the log.
        /// </summary>
        public static WcfEventLog DateTimeFormatChanged(DateTime? eventTime, int locationId, int parentLocId, int employeeId, int? destEmployeeId, int? destGroupId, int scheduledReportId, string scheduledReportDescription, string formatWas, string formatIs)
        {
            return new WcfEventLog
            {
                Action = LogActions.ScheduledReportDateTimeFormatChanged,
                EventTime = eventTime ?? DateTime.UtcNow,
                LocationSourceID = locationId,
                ParentSourceID = parentLocId,
                EmployeeId = employeeId,
                AffectedEmployeeId = destEmployeeId,
                GroupID = destGroupId,
                DataType = EventLogDataTypes.ScheduledReports,
                DataIDIs = scheduledReportId,
                Data = EventLog.FormatDataFieldForChangeWithLabel(scheduledReportDescription, formatWas, formatIs)
            };
        }

        #endregion DateTimeFormatChanged
    }
}
