/*
 * Replaces the whole work order white list with the list carried by the update. ManageUpdate
 * deletes every stored entry and then adds all entries from the update. No earlier state is read,
 * so GetPreviousInfo returns a fixed "na". LogChanges builds a single Updated event stamped with
 * the current UTC time rather than comparing old and new lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database.ChangeLogging;
using Database.Update;
using Database.Validators;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class WorkOrderWhiteListUpdater : IDbUpdateManager
    {
        private readonly WcfWorkOrderWhiteListUpdate mUpdate;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public WorkOrderWhiteListUpdater(WcfWorkOrderWhiteListUpdate update)
        {
            mUpdate = update;
        }

        public string GetUpdateType() => nameof(WorkOrderWhiteListUpdater);
        public string GetUpdateInfo() => mUpdate?.LogInfo() ?? "(Empty)";
        public string GetPreviousInfo() => "na";

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return new List<WcfEventLog>
            {
                WorkOrderWhiteListLogBuilder.Updated(DateTime.UtcNow,1)
            };
        }

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.WHITELIST | ConditionLocations.EVENTLOG | ConditionLocations.UPDATEPENDING;

        public List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            // Validation looks only at the update object; the LogInfo is not used.
            return WcfWhiteListUpdateValidator.Validate(mUpdate);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var db = new WorkOrderWhiteListDb(logInfo.DbConnection);
            // Delete-then-add leaves the stored list equal to the update's list; an empty update
            // list leaves the table empty.
            db.DeleteAll();
            db.Add(mUpdate.WhiteList.ToList());
        }
    }

}
