using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for tracking bags added or deleted by a user; the bag's tag goes into
    /// Data.
    /// </summary>
    public static class TrackingBagLogBuilder
    {
        public static WcfEventLog AddedByUser(DateTime? eventTime, int employeeId, int trackingBagId, string tag)
            => RootLogBuilder.Create(LogActions.TrackingBagAddedByUser, eventTime, employeeId, EventLogDataTypes.TrackingBag, trackingBagId, tag);

        public static WcfEventLog DeletedByUser(DateTime? eventTime, int employeeId, int trackingBagId, string tag)
            => RootLogBuilder.Create(LogActions.TrackingBagDeletedByUser, eventTime, employeeId, EventLogDataTypes.TrackingBag, trackingBagId, tag);
    }
}
