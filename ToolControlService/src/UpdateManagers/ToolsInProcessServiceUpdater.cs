using System;
using System.Collections.Generic;
using System.Linq;
using Common.EventAggregator;
using Database.ChangeLogging;
using Database.Getters;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Applies tool-in-process changes and queues one pending device update per changed tool, so
    /// the single-update hooks of the base class return null.
    /// </summary>
    public class ToolsInProcessServiceUpdater : AbstractServiceUpdater
    {
        public ToolsInProcessServiceUpdater(List<WcfToolInProcess> updates, string bagTag, Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter, int? updateIssuedToEmployeeId, int? updateIssuedLocationId, bool clearIssuedLocationId, int requestingLocation, bool isDeleting = false) 
            : base(new ToolsInProcessUpdater(updates, bagTag, logGetter, updateIssuedToEmployeeId, updateIssuedLocationId, clearIssuedLocationId, requestingLocation, isDeleting))
        {
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Need to update many pending updates - do it in PerformSpecialTasks
            return null;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            // Need to update many pending updates - do it in PerformSpecialTasks
            return null;
        }

        /// <summary>
        /// Tools with no ToolID are skipped. Deleting removes that tool's queued updates except
        /// remote status changes and queues none of the issued-to-employee or issued-location
        /// kinds.
        /// </summary>
        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            var dbConnection = info.DbConnection;
            var updateTime = DateTime.UtcNow;

            var updater = (ToolsInProcessUpdater)mUpdater;

            // We don't care about tools with toolID = null
            var toolsInProcessUpdates = updater.Updates.Where(u => u.ToolID.HasValue);

            // Filter to just the tools that actually change status and add their pending updates
            var toolsDb = new Database.Update.ToolsDb(dbConnection, true);

            // Tools in process can only change tools that are actually in process so just
            //  need to look at what updates are already present
            var toolGetter = new WcfToolGetter(dbConnection);
            var issuedToolsDb = new Database.Update.IssuedToolDb(dbConnection);

            var pendingUpdatesDb = new Database.Update.PendingUpdateDb(dbConnection);
            var pendingUpdates = new List<WcfPendingUpdate>();
            foreach (var toolUpdate in toolsInProcessUpdates)
            {
                // Throws if the tool row is missing, because the result is dereferenced. One
                // lookup is made per update, so duplicate tool IDs are fetched again and queued
                // twice.
                var deviceLocationId = toolGetter.GetByPrimaryKey(toolUpdate.ToolID.Value).DeviceLocationID;

                // Delete updates
                if (updater.IsDeleting)
                {
                    pendingUpdatesDb.DeleteAllExceptRemoteStatusChangesForToolId(toolUpdate.ToolID.Value);
                }
                else
                {
                    // Misc updates
                    if (updater.UpdateIssuedToEmployeeId.HasValue)
                    {
                        pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.IssuedWithEmployeeIdUpdated, toolUpdate.ToolID.Value, deviceLocationId, updateTime, updater.UpdateIssuedToEmployeeId.Value, info.EmployeeId));
                    }

                    // Only one of these is allowed at a time
                    if (!updater.ClearIssuedLocationId)
                    {
                        if (updater.UpdateIssuedLocationId.HasValue)
                        {
                            pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.IssuedWithLocationIdUpdated, toolUpdate.ToolID.Value, deviceLocationId, updateTime, updater.UpdateIssuedLocationId.Value, info.EmployeeId));
                        }
                    }
                }

                // This check sits outside the delete branch, so a clear request with a location ID
                // still queues a cleared update while deleting.
                if (updater.ClearIssuedLocationId)
                {
                    if (updater.UpdateIssuedLocationId.HasValue)
                    {
                        // The cleared update carries the location ID being cleared as its value;
                        // with no location ID nothing is queued, even when clearing is set.
                        pendingUpdates.Add(new WcfPendingUpdate(PendingUpdateTypes.IssuedWithLocationIdCleared, toolUpdate.ToolID.Value, deviceLocationId, updateTime, updater.UpdateIssuedLocationId.Value, info.EmployeeId));
                    }
                }
            }

            // Cause callbacks for those pointless, but required, WcfTools with updated issued tool properties
            Callbacks.AddRange(updater.UpdatedIssuedTools.Select(it => new CallbackUpdates.ToolUpdateCallback(new WcfToolUpdate { ToolID = it.ToolId, UpdateIssuedTool = true, IssuedTool = it})));

            // Add pending updates
            pendingUpdatesDb.Add(pendingUpdates, "PendingUpdates");

            // The base call runs after the callbacks and pending updates have been added above.
            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
