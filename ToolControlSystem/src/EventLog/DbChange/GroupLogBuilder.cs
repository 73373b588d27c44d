using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for employee group changes; each entry names the group and is filed
    /// under the group's home location.
    /// </summary>
    public static class GroupLogBuilder
    {
        private static WcfEventLog Create(LogActions action, DateTime? eventTime, int employeeId, int groupId, int homeLocationId, string data = null)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                GroupID = groupId,
                ParentGroupID = homeLocationId,
                Data = data
            };
        }

        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int groupId, int homeLocationId) => Create(LogActions.GroupAdded, eventTime, employeeId, groupId, homeLocationId);
        public static WcfEventLog Deactivated(DateTime? eventTime, int employeeId, int groupId, int homeLocationId) => Create(LogActions.GroupDeactivated, eventTime, employeeId, groupId, homeLocationId);
        public static WcfEventLog Reactivated(DateTime? eventTime, int employeeId, int groupId, int homeLocationId) => Create(LogActions.GroupReactivated, eventTime, employeeId, groupId, homeLocationId);

        public static WcfEventLog NameChanged(DateTime? eventTime, int employeeId, int groupId, int homeLocationId, string nameWas, string nameIs)
            => Create(LogActions.GroupNameChanged, eventTime, employeeId, groupId, homeLocationId, EventLog.FormatDataFieldForChange(nameWas, nameIs));

        /// <summary>
        /// The home location is also the destination, so a move reads as a removal from the old
        /// location followed by an addition to the new one.
        /// </summary>
        public static WcfEventLog HomeLocationAdded(DateTime? eventTime, int employeeId, int groupId, int homeLocationId)
        {
            var log = Create(LogActions.GroupHomeLocationAdded, eventTime, employeeId, groupId, homeLocationId);
            log.LocationDestID = homeLocationId;
            log.ParentDestID = homeLocationId;
            return log;
        }

        public static WcfEventLog HomeLocationRemoved(DateTime? eventTime, int employeeId, int groupId, int homeLocationId)
        {
            var log = Create(LogActions.GroupHomeLocationRemoved, eventTime, employeeId, groupId, homeLocationId);
            log.LocationDestID = homeLocationId;
            log.ParentDestID = homeLocationId;
            return log;
        }

        public static WcfEventLog LocationProfileAdded(DateTime? eventTime, int employeeId, int groupId, int homeLocationId, int locationId, int profileId)
            => AtLocation(Create(LogActions.GroupLocationProfileAdded, eventTime, employeeId, groupId, homeLocationId), locationId, profileId);

        public static WcfEventLog LocationProfileRemoved(DateTime? eventTime, int employeeId, int groupId, int homeLocationId, int locationId, int profileId)
            => AtLocation(Create(LogActions.GroupLocationProfileRemoved, eventTime, employeeId, groupId, homeLocationId), locationId, profileId);

        /// <summary>
        /// A profile held at a location: the location is the destination and the profile id goes
        /// into DataIDIs.
        /// </summary>
        internal static WcfEventLog AtLocation(WcfEventLog log, int locationId, int profileId)
        {
            log.LocationDestID = locationId;
            log.ParentDestID = locationId;
            log.DataType = EventLogDataTypes.Profiles;
            log.DataIDIs = profileId;
            return log;
        }
    }
}
