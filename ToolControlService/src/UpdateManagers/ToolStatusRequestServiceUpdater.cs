/*
 * Runs a batch of tool status change or clear requests through the service update flow. There is
 * no single callback or pending update. Instead, PerformSpecialTasks adds one callback per
 * distinct tool listing its current statuses and stores one pending update per request. It then
 * starts the optional notification processor in the background on the events the inner updater
 * cached, and finally defers to the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.EventAggregator;
using Database.ChangeLogging;
using Database.Getters;
using Database.Update;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
namespace ToolControlService.UpdateManagers
{
    public class ToolStatusRequestServiceUpdater : AbstractServiceUpdater
    {
        private readonly Action<List<WcfEventLog>> mNotificationsProcessor;

        public ToolStatusRequestServiceUpdater(List<WcfToolStatusUpdate> updates, Action<List<WcfEventLog>> notificationsProcessor) : base(new ToolStatusRequestUpdater(updates))
        {
            mNotificationsProcessor = notificationsProcessor;
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            var dbConnection = info.DbConnection;

            var updates = ((ToolStatusRequestUpdater) mUpdater).Updates;
            // Distinct gives one callback per tool and lets ToDictionary below build without
            // duplicate keys; three requests on tool 5 give one entry.
            var toolIds = updates.Select(u => u.ToolStatus.ToolID).Distinct();

            // Add in callbacks - let all updates cause all statuses to callback
            var toolStatusGetter = new WcfToolStatusGetter(dbConnection);
            foreach (var toolId in toolIds)
            {
                // Each callback lists every status the tool has now, not just the requested one.
                Callbacks.Add(new CallbackUpdates.ToolUpdateCallback(new WcfToolUpdate { ToolID = toolId, ToolStatuses = toolStatusGetter.FilterByToolId(toolId).ToArray()}));
            }

            // Add in pending updates
            var updateTime = DateTime.UtcNow;
            var toolGetter = new WcfToolGetter(dbConnection);
            var toolDeviceLocations = toolIds.ToDictionary(id => id, id => toolGetter.GetByPrimaryKey(id).DeviceLocationID);

            // Every request gets its own pending update, typed by Clearing and tagged with the
            // tool's device location, the status id and the requesting employee, all sharing one
            // time stamp.
            var pendingUpdates = updates.Select(u => new WcfPendingUpdate(u.Clearing ? PendingUpdateTypes.StatusClearRequested : PendingUpdateTypes.StatusChangeRequested, u.ToolStatus.ToolID,
                toolDeviceLocations[u.ToolStatus.ToolID], updateTime, u.ToolStatus.StatusID, info.EmployeeId)).ToList();
            var pendingUpdatesDb = new PendingUpdateDb(dbConnection);
            pendingUpdatesDb.Add(pendingUpdates, "PendingUpdates");

            // And notifications that might have been set for 
            if (mNotificationsProcessor != null) { 
                // Runs as a background task that logs its exceptions; CachedEventLogs holds the
                // events built by the inner updater's LogChanges.
                BaseExceptionHelper.BackgroundTaskWithExceptionLoggingAsync(() => mNotificationsProcessor(((ToolStatusRequestUpdater) mUpdater).CachedEventLogs));
            }

            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
