/*
 * Moves one tool instance onto a different master tool and carries the change through to
 * everything that depends on it. ManageUpdate must run before GetPreviousInfo and LogChanges,
 * because it captures the prior tool record that both of them report on. Inside ManageUpdate, the
 * tool's pocket, the tool row, its maintenance list and, when issue behavior differs, its
 * issued-tool record are each rewritten against the new master. Each of these rewrites queues a
 * pending update for the tool's device location. A ToolChangeUpdater then runs on the same
 * connection to finish the change.
 */
using System;
using System.Collections.Generic;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.Validators;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ToolInstanceMasterToolUpdater : IDbUpdateManager
    {
        private readonly int mToolId;
        private readonly int mNewMasterToolId;
        /// <summary>
        /// The two location ids feed only the change logger and the final ToolChangeUpdater's event
        /// info; the pending updates use the tool's own DeviceLocationID instead.
        /// </summary>
        private readonly int mDeviceLocationId;
        private readonly int mDeviceParentLocationId;

        /// <summary>
        /// Stays null until ManageUpdate loads it, so GetPreviousInfo returns null before then.
        /// </summary>
        private WcfTool mPreviousTool;

        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        public ConditionLocations ConditionLocation { get; } = ConditionLocations.Db | ConditionLocations.SvrSide | ConditionLocations.CtlSide;
        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();
        /// <summary>
        /// Always false here; it is passed to PocketUpdater, ToolsDb and MasterMaintenanceDb.
        /// </summary>
        private readonly bool mIsServiceDb = false;

        public ToolInstanceMasterToolUpdater( int toolId, int newMasterToolId, int deviceLocationId, int deviceParentLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            mToolId = toolId;
            mNewMasterToolId = newMasterToolId;
            mDeviceLocationId = deviceLocationId;
            mDeviceParentLocationId = deviceParentLocationId;
            mUdfCache = udfCache;
        }

        public string GetUpdateType()
        {
            return "ToolInstanceMasterToolUpdater";
        }

        public string GetUpdateInfo()
        {
            return $"ToolId {mToolId}, masterToolId {mNewMasterToolId}";
        }

        public string GetPreviousInfo()
        {
            return mPreviousTool?.LogInfo();
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // If ManageUpdate has not run yet, -1 is passed as the previous tool id.
            return ToolInstanceMasterToolUpdaterChangeLogger.LogChanges(mToolId, mNewMasterToolId, mPreviousTool?.ID ?? -1, mDeviceLocationId, mDeviceParentLocationId, logInfo);
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return ToolInstanceMasterToolUpdateValidator.Validate(mToolId, mNewMasterToolId, logInfo.DbConnection, mUdfCache);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            mPreviousTool = new WcfToolGetter(logInfo.DbConnection).GetByPrimaryKey(mToolId);

            // Edits are made on this separate WcfTool, and mPreviousTool is not assigned again, so
            // it keeps the values it was loaded with for logging.
            var tool = new WcfTool(mPreviousTool);
            var masterToolGetter = new WcfMasterToolGetter(logInfo.DbConnection,mUdfCache);
            var newMasterTool = masterToolGetter.GetByPrimaryKey(mNewMasterToolId);
            // This read must come before MasterToolID is reassigned further down, so that it
            // fetches the old master, which the issue-behavior comparison needs.
            var previousMasterTool = masterToolGetter.GetByPrimaryKey(tool.MasterToolID);

            // A pocket-held tool also has its pocket pointed at the new master, through
            // PocketUpdater on the same LogInfo.
            if (tool.PocketID != null)
            {
                var pocket = new WcfPocketGetter(logInfo.DbConnection).GetByPrimaryKey(tool.PocketID.Value);
                pocket.MasterToolID = mNewMasterToolId;
                new PocketUpdater(pocket, mIsServiceDb, true).ManageUpdate(logInfo);
            }

            tool.MasterToolID = mNewMasterToolId;
            new ToolsDb(logInfo.DbConnection, mIsServiceDb).Update(tool);
            var pendingUpdate = new WcfPendingUpdate
            {
                ToolId = mToolId,
                TimeUpdated = DateTime.UtcNow,
                LocationId = tool.DeviceLocationID,
                UpdateType = PendingUpdateTypes.Master
            };
            new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(pendingUpdate);

            // The issued record is rewritten only when the old and new masters differ in issue
            // behavior; otherwise it is left alone and no Issued pending update is queued.
            if (previousMasterTool.IssueBehavior != newMasterTool.IssueBehavior)
            {
                var issuedToolGetter = new WcfIssuedToolGetter(logInfo.DbConnection);
                var issuedTool = issuedToolGetter.GetByPrimaryKey(mToolId);
                if (issuedTool != null)
                {
                    var issuedToolDb = new IssuedToolDb(logInfo.DbConnection);
                    // The record is deleted and re-added with the new behavior rather than updated
                    // in place, keeping the same tool id.
                    issuedToolDb.Delete(mToolId);
                    issuedTool.IssueBehavior = newMasterTool.IssueBehavior;
                    issuedToolDb.Add(issuedTool);
                    var issuedToolPendingUpdate = new WcfPendingUpdate
                    {
                        ToolId = mToolId,
                        TimeUpdated = DateTime.UtcNow,
                        LocationId = tool.DeviceLocationID,
                        UpdateType = PendingUpdateTypes.Issued
                    };
                    new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(issuedToolPendingUpdate);
                }
            }

            //Copy required maintenance
            var toolMaintenanceDb = new ToolMaintenanceDb(logInfo.DbConnection);
            // Clearing first leaves the tool with exactly the new master's maintenance entries; if
            // the master has none, the tool ends with none, but a Maint pending update is still
            // queued.
            toolMaintenanceDb.DeleteAllForToolId(mToolId);
            var masterMaintenanceList = new MasterMaintenanceDb(logInfo.DbConnection, mIsServiceDb).GetListForMasterToolId(mNewMasterToolId);
            foreach (var masterMaint in masterMaintenanceList)
            {
                var newMaint = masterMaint.ConvertToNewToolMaintenance(mToolId);
                toolMaintenanceDb.Add(newMaint);
            }
            var maintPendingUpdate = new WcfPendingUpdate
            {
                ToolId = mToolId,
                TimeUpdated = DateTime.UtcNow,
                LocationId = tool.DeviceLocationID,
                UpdateType = PendingUpdateTypes.Maint
            };
            new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(maintPendingUpdate);

            var toolUpdate = new List<WcfToolChangeUpdate>();
            toolUpdate.Add(new WcfToolChangeUpdate(mToolId));
            // Runs a plain change update for the tool, carrying the device and parent location ids
            // given at construction.
            var updater = new ToolChangeUpdater(toolUpdate, new EventLogInfo { DeviceLocationId = mDeviceLocationId, DeviceParentLocationId = mDeviceParentLocationId }, mUdfCache);
            updater.ManageUpdate(logInfo);
        }
    }
}
