/*
 * Produces WcfEventLog records for tags added to or removed from a location, a master tool or a
 * tool. Each public method fixes a LogActions value and calls the private Create, which fills the
 * fields that all tag entries share. The master tool and tool variants then set extra id fields on
 * the returned object. No state is kept between calls, and each call returns a new record.
 */
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for tags added to or removed from locations, master tools and tools.
    /// The tag value goes into Data.
    /// </summary>
    public static class TagLogBuilder
    {
        /// <summary>
        /// Shared by every method here. A null eventTime falls back to DateTime.UtcNow at the
        /// moment of the call. locationId is nullable so master tool entries can leave
        /// LocationSourceID empty, while ParentSourceID is always set.
        /// </summary>
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int? locationId, int parentLocationId, string tag)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
                Data = tag
            };
        }

        /// <summary>
        /// The tagged location itself is the source location, and its parent fills ParentSourceID.
        /// </summary>
        public static WcfEventLog LocationAdded(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string tag)
            => Create(LogActions.TagLocationAdded, eventTime, employeeId, locationId, parentLocationId, tag);

        /// <summary>
        /// Same fields as LocationAdded; only the action differs.
        /// </summary>
        public static WcfEventLog LocationDeleted(DateTime? eventTime, int employeeId, int locationId, int parentLocationId, string tag)
            => Create(LogActions.TagLocationDeleted, eventTime, employeeId, locationId, parentLocationId, tag);

        /// <summary>
        /// Master tool tags are filed under the root location with the master tool id in DataIDIs.
        /// </summary>
        public static WcfEventLog MasterToolAdded(DateTime? eventTime, int employeeId, int masterToolId, string tag)
        {
            // Passing null for locationId leaves LocationSourceID empty.
            var log = Create(LogActions.TagMasterToolAdded, eventTime, employeeId, null, EventLog.ROOT_LOCATION_ID, tag);
            // DataType is set after Create so that DataIDIs is typed as a master tool id.
            log.DataType = EventLogDataTypes.MasterToolId;
            log.DataIDIs = masterToolId;
            return log;
        }

        /// <summary>
        /// Mirrors MasterToolAdded; only the action differs.
        /// </summary>
        public static WcfEventLog MasterToolDeleted(DateTime? eventTime, int employeeId, int masterToolId, string tag)
        {
            var log = Create(LogActions.TagMasterToolDeleted, eventTime, employeeId, null, EventLog.ROOT_LOCATION_ID, tag);
            log.DataType = EventLogDataTypes.MasterToolId;
            log.DataIDIs = masterToolId;
            return log;
        }

        /// <summary>
        /// Tool tags are filed under the tool's home location.
        /// </summary>
        public static WcfEventLog ToolAdded(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId, string tag)
        {
            // The home location is passed as locationId, so it ends up in LocationSourceID.
            var log = Create(LogActions.TagToolAdded, eventTime, employeeId, homeLocationId, parentLocationId, tag);
            // Create has no tool parameter, so ToolId is assigned on the returned record.
            log.ToolId = toolId;
            return log;
        }

        /// <summary>
        /// Mirrors ToolAdded; only the action differs.
        /// </summary>
        public static WcfEventLog ToolDeleted(DateTime? eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId, string tag)
        {
            var log = Create(LogActions.TagToolDeleted, eventTime, employeeId, homeLocationId, parentLocationId, tag);
            log.ToolId = toolId;
            return log;
        }
    }
}
