/*
 * Records a request for responsibility over tools without changing the tools themselves.
 * ManageUpdate captures each tool's current record and queues one request pending update per tool.
 * Logging goes through the static LogChanges, which takes the old tools and the update as
 * arguments, because the instance override throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ToolResponsibilityRequester : AbstractToolResponsibilityUpdater
    {
        public static List<WcfEventLog> LogChanges(LogInfo logInfo, List<WcfTool> oldTools, WcfToolResponsibilityUpdate update)
        {
            // Uses the update's HomeLocationId as the logging location.
            return ToolResponsibilityChangeLogger.LogChanges(update, oldTools, update.HomeLocationId, logInfo);
        }

        public override ConditionLocations ConditionLocation { get;  } = ConditionLocations.Db | ConditionLocations.CtlLocal | ConditionLocations.CtlSide;

        public ToolResponsibilityRequester(WcfToolResponsibilityUpdate update, int targetDeviceLocationId, IUserDefinedFieldCacheProvider udfCache, bool canValidateOnLocalDb) : base(update, targetDeviceLocationId, udfCache, canValidateOnLocalDb) { }

        public override List<int> GetAffectedChildToolIds()
        {
            // Requests do not expand kits, so no child tools are reported.
            return new List<int>();
        }

        public override string GetUpdateType()
        {
            return nameof(ToolResponsibilityRequester);
        }

        public override List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            throw new NotSupportedException();
        }

        public override void ManageUpdate(LogInfo logInfo)
        {
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            var pendingUpdateDb = new PendingUpdateDb(logInfo.DbConnection);

            foreach (var loggingToolId in mUpdate.ToolIds)
            {
                mPreviousItems.Add(toolGetter.GetByPrimaryKey(loggingToolId));
                // UpdateId carries the requesting employee's id. The notice is addressed to the
                // home location, not to the target device location.
                pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate
                {
                    UpdateId = logInfo.EmployeeId,
                    ToolId = loggingToolId,
                    TimeUpdated = DateTime.UtcNow,
                    LocationId = mUpdate.HomeLocationId,
                    UpdateType = PendingUpdateTypes.ToolResponsibilityReq,
                });
            }
        }
    }
}
