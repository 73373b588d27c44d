/*
 * Builds audit entries for adding and removing a location's contact employee. Both public methods
 * call the private Create with only the action differing. Create records the acting employee and
 * the contact as affected employee, with the contact's home location in ParentAffEmpID. It files
 * the location and its parent as source, and sets no destination or data fields.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a location's contact employee. The contact is the affected
    /// employee, filed under its own home location; the location is the source.
    /// </summary>
    public static class LocationContactLogBuilder
    {
        /// <summary>
        /// A null eventTime becomes the current UTC time. Nothing is looked up here, so the caller
        /// must supply both the contact's home location and the location's parent.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int contactId, int contactHomeLocationId, int locationId, int parentLocationId)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                AffectedEmployeeId = contactId,
                ParentAffEmpID = contactHomeLocationId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId
            };
        }

        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int contactId, int contactHomeLocationId, int locationId, int parentLocationId)
            => Create(LogActions.LocationContactAdded, eventTime, employeeId, contactId, contactHomeLocationId, locationId, parentLocationId);

        /// <summary>
        /// Records exactly the same fields as Added, so the contact's home location must still be
        /// known when the contact is removed.
        /// </summary>
        public static WcfEventLog Deleted(DateTime? eventTime, int employeeId, int contactId, int contactHomeLocationId, int locationId, int parentLocationId)
            => Create(LogActions.LocationContactDeleted, eventTime, employeeId, contactId, contactHomeLocationId, locationId, parentLocationId);
    }
}
