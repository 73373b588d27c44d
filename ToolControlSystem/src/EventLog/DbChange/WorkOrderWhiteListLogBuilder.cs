using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.EventLog.DbChange
{
    /// <summary>
    /// Builds audit entries for the work order white list.
    /// </summary>
    public static class WorkOrderWhiteListLogBuilder
    {
        /// <summary>
        /// Records that the list was replaced; no employee and no list contents are written.
        /// </summary>
        public static WcfEventLog Updated(DateTime? eventTime, int parentLocationId)
        {
            return new WcfEventLog
            {
                Action = LogActions.WorkOrderWhiteListUpdated,
                EventTime = eventTime ?? DateTime.UtcNow,
                ParentSourceID = parentLocationId
            };
        }
    }
}
