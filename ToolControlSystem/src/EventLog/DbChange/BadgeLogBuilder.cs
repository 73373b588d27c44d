/*
 * Builds event log records for an employee's permanent and temporary badges through one private
 * factory. The factory fills in the acting employee, the badge holder as affected employee, the
 * holder's home location and a Data string. Badge add and delete entries store the badge text as
 * it is. Temporary badge entries also carry end times, which FormatTime turns into
 * culture-independent text before EventLog's formatters combine them.
 */
using System;
using System.Globalization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for an employee's permanent and temporary badges. The employee is the
    /// affected employee, filed under its home location.
    /// </summary>
    public static class BadgeLogBuilder
    {
        /// <summary>
        /// No tool, source or data type fields are set. The badge is identified only by the text in
        /// Data, and a null eventTime becomes the current UTC time.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string data)
        {
            // The home location goes into ParentAffEmpID, the parent of the affected employee, not
            // into a source location field.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = affectedEmployeeId,
                ParentAffEmpID = homeLocationId,
                Data = data
            };
        }

        /// <summary>
        /// The "s" pattern with the invariant culture gives yyyy-MM-ddTHH:mm:ss, independent of the
        /// machine's locale. It has no fractional seconds and no offset or DateTimeKind marker, so
        /// UTC and local times look the same.
        /// </summary>
        private static string FormatTime(DateTime time) => time.ToString("s", CultureInfo.InvariantCulture);

        /// <summary>
        /// The raw badge string is written as Data without formatting.
        /// </summary>
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string badge)
            => Create(LogActions.BadgeAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId, badge);

        /// <summary>
        /// Same layout as Added with only the action changed.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string badge)
            => Create(LogActions.BadgeDeleted, eventTime, employeeId, affectedEmployeeId, homeLocationId, badge);

        /// <summary>
        /// The badge acts as the label for its end time, written in the invariant sortable form,
        /// e.g. 2024-01-31T13:45:00.
        /// </summary>
        public static WcfEventLog TemporaryAdded(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string badge, DateTime endTime)
            => Create(LogActions.TemporaryBadgeAdded, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForNameWithLabel(badge, FormatTime(endTime)));

        /// <summary>
        /// Only the badge is written here; the end time given when it was added is not repeated.
        /// </summary>
        public static WcfEventLog TemporaryDeleted(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, string badge)
            => Create(LogActions.TemporaryBadgeDeleted, eventTime, employeeId, affectedEmployeeId, homeLocationId, badge);

        /// <summary>
        /// Data holds only the two formatted end times, not the badge, so this entry does not say
        /// which temporary badge was changed.
        /// </summary>
        public static WcfEventLog TemporaryAccessTimeChanged(DateTime? eventTime, int employeeId, int affectedEmployeeId, int homeLocationId, DateTime endTimeWas, DateTime endTimeIs)
            => Create(LogActions.TemporaryBadgeAccessTimeChanged, eventTime, employeeId, affectedEmployeeId, homeLocationId, EventLog.FormatDataFieldForChange(FormatTime(endTimeWas), FormatTime(endTimeIs)));
    }
}
