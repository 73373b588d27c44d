using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the types a generic (sub)location is enabled for; the type name
    /// goes into Data.
    /// </summary>
    public static class LocationGenericLogBuilder
    {
        public static WcfEventLog Added(DateTime? eventTime, int employeeId, int locationGenericId, string type)
        {
            var log = RootLogBuilder.Create(LogActions.LocationGenericAdded, eventTime, employeeId, EventLogDataTypes.LocationGenerics, locationGenericId, type);
            log.LocationGenericID = locationGenericId;
            return log;
        }

        public static WcfEventLog Deactivated(DateTime? eventTime, int employeeId, int locationGenericId, string type)
        {
            var log = RootLogBuilder.Create(LogActions.LocationGenericDeactivated, eventTime, employeeId, EventLogDataTypes.LocationGenerics, locationGenericId, type);
            log.LocationGenericID = locationGenericId;
            return log;
        }
    }
}
