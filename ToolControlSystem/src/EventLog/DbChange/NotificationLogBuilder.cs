/*
 * Turns additions and removals of email and text notification settings into WcfEventLog entries
 * tagged as Notifications data. The four public methods differ only in the LogActions value they
 * pass, and every other argument goes straight through to the private Create. Create fills the
 * location, recipient and group fields. Data is free text supplied by the caller and is not
 * formatted here.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for notification settings. The source location and its logging parent
    /// identify where the notification applies; the recipient is either an employee or a group,
    /// each with the home location it is filed under.
    /// </summary>
    public static class NotificationLogBuilder
    {
        /// <summary>
        /// No id goes into DataIDIs; the entry is placed only by the source location, the recipient
        /// employee or group, and their parents. A null eventTime becomes the current UTC time.
        /// Nothing checks which of destEmployeeId and destGroupId is null, so both or neither may
        /// be set.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int parentLocationId, int sourceLocationId, int? parentEmployeeId, int? destEmployeeId, int? destGroupId, int? parentGroupId, string data)
        {
            // parentLocationId lands in ParentSourceID and parentEmployeeId in ParentAffEmpID. The
            // parameter order of Create differs from the order of these fields, so positional
            // calls must follow the signature.
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = sourceLocationId,
                ParentSourceID = parentLocationId,
                AffectedEmployeeId = destEmployeeId,
                ParentAffEmpID = parentEmployeeId,
                GroupID = destGroupId,
                ParentGroupID = parentGroupId,
                DataType = EventLogDataTypes.Notifications,
                Data = data
            };
        }

        /// <summary>
        /// All four public methods take the same ten arguments in the same order as Create, so
        /// switching from one to another changes only the Action value.
        /// </summary>
        public static WcfEventLog EmailAdded(DateTime? eventTime, int employeeId, int parentLocationId, int sourceLocationId, int? parentEmployeeId, int? destEmployeeId, int? destGroupId, int? parentGroupId, string data)
            => Create(LogActions.NotificationEmailAdded, eventTime, employeeId, parentLocationId, sourceLocationId, parentEmployeeId, destEmployeeId, destGroupId, parentGroupId, data);

        public static WcfEventLog EmailDeleted(DateTime? eventTime, int employeeId, int parentLocationId, int sourceLocationId, int? parentEmployeeId, int? destEmployeeId, int? destGroupId, int? parentGroupId, string data)
            => Create(LogActions.NotificationEmailDeleted, eventTime, employeeId, parentLocationId, sourceLocationId, parentEmployeeId, destEmployeeId, destGroupId, parentGroupId, data);

        public static WcfEventLog TextAdded(DateTime? eventTime, int employeeId, int parentLocationId, int sourceLocationId, int? parentEmployeeId, int? destEmployeeId, int? destGroupId, int? parentGroupId, string data)
            => Create(LogActions.NotificationTextAdded, eventTime, employeeId, parentLocationId, sourceLocationId, parentEmployeeId, destEmployeeId, destGroupId, parentGroupId, data);

        public static WcfEventLog TextDeleted(DateTime? eventTime, int employeeId, int parentLocationId, int sourceLocationId, int? parentEmployeeId, int? destEmployeeId, int? destGroupId, int? parentGroupId, string data)
            => Create(LogActions.NotificationTextDeleted, eventTime, employeeId, parentLocationId, sourceLocationId, parentEmployeeId, destEmployeeId, destGroupId, parentGroupId, data);
    }
}
