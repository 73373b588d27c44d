/*
 * Releases responsibility for a set of tools, and for every tool nested under them in kits, to the
 * update's admin location. ManageUpdate first reissues each listed tool to the transferring
 * employee through a ToolChangeUpdater and keeps that updater's event logs. It then walks the
 * parent-child table to collect kit children, sets the responsibility on every tool and queues
 * pending updates for the target device. LogChanges and GetAffectedChildToolIds both depend on the
 * child set built there, so ManageUpdate must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ToolResponsibilityReleaser : AbstractToolResponsibilityUpdater
    {
        /// <summary>
        /// Collects the event logs from the inner ToolChangeUpdater so that LogChanges can put them
        /// in front of the responsibility logs.
        /// </summary>
        private readonly List<WcfEventLog> mToolIssueEventLogs = new List<WcfEventLog>();

        /// <summary>
        /// Null until ManageUpdate builds it, so GetAffectedChildToolIds returns null before then.
        /// </summary>
        private WcfToolResponsibilityUpdate mKitChildren;

        public ToolResponsibilityReleaser(WcfToolResponsibilityUpdate update, int targetDeviceLocationId, IUserDefinedFieldCacheProvider udfCache, bool canValidateOnLocalDb) : base(update, targetDeviceLocationId, udfCache, canValidateOnLocalDb) { }
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.Db | ConditionLocations.CtlLocal | ConditionLocations.CtlSide;

        public override List<int> GetAffectedChildToolIds()
        {
            return mKitChildren?.ToolIds;
        }

        public override string GetUpdateType()
        {
            return nameof(ToolResponsibilityReleaser);
        }

        public override List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // Logs come out in three groups: issuance first, then kit children, then the listed
            // tools. The call reads mKitChildren.AdminLocationId, so it needs ManageUpdate to have
            // run.
            var eventLogs = mToolIssueEventLogs
                .Concat(ToolResponsibilityChangeLogger.LogChanges(mKitChildren, mPreviousItems, mKitChildren.AdminLocationId, logInfo))
                .Concat(ToolResponsibilityChangeLogger.LogChanges(mUpdate, mPreviousItems, mUpdate.AdminLocationId, logInfo));
            return eventLogs.ToList();
        }

        public override void ManageUpdate(LogInfo logInfo)
        {
            var toolDb = new ToolsDb(logInfo.DbConnection, false);
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            var issuedToolDb = new IssuedToolDb(logInfo.DbConnection);

            var pendingUpdateDb = new PendingUpdateDb(logInfo.DbConnection);
            var changeUpdates = new List<WcfToolChangeUpdate>();
            foreach (var loggingToolId in mUpdate.ToolIds)
            {
                var issuedTool = issuedToolDb.GetById(loggingToolId);
                var quantity = 0;
                // A tool with no issued record gets a new one with EmployeeId -1 and quantity 1.
                // Because -1 differs from the transferring employee, that tool always produces a
                // change update.
                if (issuedTool == null)
                {
                    issuedTool = new WcfIssuedTool { EmployeeId = -1, ToolId = loggingToolId, LoggingToolId = loggingToolId, IssuedTime = logInfo.LogTime, Quantity = 1 };
                    quantity = 1;
                }
                // Tools already held by the transferring employee are skipped, so they produce no
                // issue change.
                if (issuedTool.EmployeeId != mUpdate.TransferringEmployeeId)
                {
                    issuedTool.EmployeeId = mUpdate.TransferringEmployeeId;
                    changeUpdates.Add(new WcfToolChangeUpdate(loggingToolId, issue: new WcfIssuedToolUpdate(issuedTool, logInfo.EmployeeId, quantity, 0, false)));
                }
            }
            var toolChangeUpdater = new ToolChangeUpdater(changeUpdates, new EventLogInfo { CurrentEmployeeId = logInfo.EmployeeId, DeviceLocationId = mTargetDeviceLocationId }, mUdfCache);
            toolChangeUpdater.ManageUpdate(logInfo);
            mToolIssueEventLogs.AddRange(toolChangeUpdater.LogChanges(logInfo));

            var toolParentChildDb = new ToolsParentChildDb(logInfo.DbConnection);
            //Get child IDs
            var childToolIds = new List<int>();
            // Depth-first walk that adds each child after its own descendants. For example, if
            // tool 1 contains 2 and 2 contains 3, the result is [3, 2]. A tool reached through two
            // listed parents is added once for each path.
            void RecurseKit(int toolId)
            {
                var childList = toolParentChildDb.GetChildIdListForParentId(toolId);
                childList.ForEach(cId =>
                {
                    RecurseKit(cId);
                    childToolIds.Add(cId);
                });
            }
            mUpdate.ToolIds.ForEach(tId => RecurseKit(tId));

            mKitChildren = new WcfToolResponsibilityUpdate(childToolIds, mUpdate.AdminLocationId, mUpdate.TransferringEmployeeId, true, false);
            // Children are handled before the listed tools. Each tool's record is captured, its
            // responsibility is set, and Master and ToolResponsibility pending updates are queued
            // for the target device.
            mKitChildren.ToolIds.Concat(mUpdate.ToolIds).ToList().ForEach(toolId =>
            {
                mPreviousItems.Add(toolGetter.GetByPrimaryKey(toolId));
                toolDb.UpdateToolResponsibility(toolId, mUpdate.AdminLocationId);
                pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate
                {
                    ToolId = toolId,
                    TimeUpdated = DateTime.UtcNow,
                    LocationId = mTargetDeviceLocationId,
                    UpdateType = PendingUpdateTypes.Master
                });
                pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate
                {
                    ToolId = toolId,
                    TimeUpdated = DateTime.UtcNow,
                    LocationId = mTargetDeviceLocationId,
                    UpdateType = PendingUpdateTypes.ToolResponsibility
                });
            });
        }
    }
}
