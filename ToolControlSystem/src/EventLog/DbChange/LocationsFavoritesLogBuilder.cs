using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for a location's list of favorite locations. The owning location is
    /// the source and the favorite the destination; unlike most builders the event time comes
    /// last.
    /// </summary>
    public static class LocationsFavoritesLogBuilder
    {
        private static WcfEventLog Create(LogActions action, int employeeId, int locationId, int locationParentId, int favoriteLocationId, DateTime? eventTime)
        {
            return new WcfEventLog
            {
                Action = action,
                EventTime = eventTime ?? DateTime.UtcNow,
                EmployeeId = employeeId,
                LocationSourceID = locationId,
                ParentSourceID = locationParentId,
                LocationDestID = favoriteLocationId,
                DataType = EventLogDataTypes.LocationId,
                DataIDIs = favoriteLocationId
            };
        }

        public static WcfEventLog Added(int employeeId, int locationId, int locationParentId, int favoriteLocationId, DateTime? eventTime)
            => Create(LogActions.LocationFavoriteAdded, employeeId, locationId, locationParentId, favoriteLocationId, eventTime);

        public static WcfEventLog Deleted(int employeeId, int locationId, int locationParentId, int favoriteLocationId, DateTime? eventTime)
            => Create(LogActions.LocationFavoriteDeleted, employeeId, locationId, locationParentId, favoriteLocationId, eventTime);
    }
}
