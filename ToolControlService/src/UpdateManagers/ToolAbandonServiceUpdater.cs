/*
 * Moves every tool at a device location back to that location's admin ancestor. Each tool loses
 * its pocket, gets the admin location as both device and home location, and is deactivated when
 * the flag is set. Statuses that lock a tool to a pocket are dropped, and a durable tool that is
 * not a kit child, not deactivated and not yet issued is issued to the current employee. Each tool
 * is written by its own ToolUpdater and compared with a separately loaded before-state to build
 * event logs. The logs are stored, and sent in one callback, only after every tool succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Database.ChangeLogging;
using Database.Getters;
using Database.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.Update;
using ToolControlSystem.EventLog.DbChange;
using Common.EventAggregator;
using ToolControlSystem.Interfaces;

namespace ToolControlService.UpdateManagers
{
    public class ToolAbandonServiceUpdater : IServiceUpdateManager
    {
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        private readonly int mDeviceLocationId;
        /// <summary>
        /// This flag is ORed into each tool's Deactivated value, so it can deactivate a tool but
        /// never reactivate one.
        /// </summary>
        private readonly bool mDeactivateAbandonedTools;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        private string mErrorMessage = String.Empty;

        public ToolAbandonServiceUpdater(int deviceLocationId, bool deactivateAbandonedTools, IUserDefinedFieldCacheProvider udfCache)
        {
            mDeviceLocationId = deviceLocationId;
            mDeactivateAbandonedTools = deactivateAbandonedTools;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs { get { return true; } }
        public virtual bool GeneratesDevicePendingUpdates { get { return false; } }

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            var toolGetter = new WcfToolGetter(logInfo.DbConnection, null, null);
            var statusGetter = new WcfToolStatusGetter(logInfo.DbConnection, null, null);
            // The same query runs twice. updateTools is modified below, while locationTools serves
            // as the before-state given to the change logger.
            List<WcfTool> locationTools = toolGetter.FilterByLocationId(mDeviceLocationId, true);
            List<WcfTool> updateTools = toolGetter.FilterByLocationId(mDeviceLocationId, true);
            // The admin ancestor of the device location becomes both the device and home location
            // of every abandoned tool.
            var adminLoc = new LocationTreeDb(logInfo.DbConnection).GetAdminAncestorId(mDeviceLocationId);
            var issuedDb = new IssuedToolDb(logInfo.DbConnection);
            var masterGetter = new WcfMasterToolGetter(logInfo.DbConnection, mUdfCache, null, null);
            var events = new List<WcfEventLog>();
            // This cached lookup is handed to the change logger to resolve the logging location
            // for each tool.
            var getParentLocation = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId_CachedGetter();
            var eventInfo = new EventLogInfo()
            {
                CurrentEmployeeId = logInfo.EmployeeId,
                DeviceLocationId = mDeviceLocationId
            };

            foreach (var tool in updateTools)
            {
                ToolUpdater updater = null;

                tool.DeviceLocationID = adminLoc;
                tool.HomeLocationID = adminLoc;
                tool.PocketID = null;
                // Because of the OR, a tool that was already deactivated stays deactivated even
                // when the flag is false.
                tool.Deactivated |= mDeactivateAbandonedTools;

                //Handle unlocked statuses
                var oldStatusList = statusGetter.FilterByToolId(tool.ID);
                // Example: a tool has status A, which is locked with a pocket, and statuses B and
                // C, which are not. The update then sends only [B, C], and the log records a
                // status update for A. When no status is locked, both fields are null instead.
                var oldLockedWithPocketStatusList = oldStatusList.Where(ts => ((ToolStatuses)ts.StatusID).IsLockedWithPocket()).ToList();
                var toolUpdate = new WcfToolUpdate()
                {
                    ToolID = tool.ID,
                    Tool = tool,
                    ToolStatuses = oldLockedWithPocketStatusList.Count > 0
                        ? oldStatusList.Where(ts => !((ToolStatuses)ts.StatusID).IsLockedWithPocket()).ToArray()
                        : null
                };
                var logUpdate = new WcfToolChangeUpdate(
                    tool.ID,
                    tool,
                    null,
                    oldLockedWithPocketStatusList.Count > 0
                        ? oldLockedWithPocketStatusList.Select(cs => new WcfToolStatusUpdate(cs, logInfo.EmployeeId, StatusLogReasons.None, true)).ToArray()
                        : null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null);

                var master = masterGetter.GetByToolId(tool.ID);
                var issuedTool = issuedDb.GetById(tool.ID);
                // All three conditions must hold: the master's issue behavior is durable, no
                // issued record exists, and the tool is still active after the deactivation flag
                // was applied above.
                if (master.IssueBehavior.IsDurable() && issuedTool == null && !tool.Deactivated)
                {
                    // A kit child, one that has a ParentToolID, is not issued on its own.
                    if(!tool.ParentToolID.HasValue)
                    {
                        // The new issue record gives the tool to the employee in logInfo at the
                        // log time, with a quantity of 1 and the master's issue behavior.
                        var newIssuedTool = new WcfIssuedTool()
                        {
                            ToolId = tool.ID,
                            LoggingToolId = tool.ID,
                            EmployeeId = logInfo.EmployeeId,
                            IssuedTime = logInfo.LogTime,
                            Quantity = 1,
                            IssueBehavior = master.IssueBehavior
                        };

                        toolUpdate.UpdateIssuedTool = true;
                        toolUpdate.IssuedTool = newIssuedTool;
                        logUpdate.IssuedToolChange = new WcfIssuedToolUpdate(newIssuedTool, logInfo.EmployeeId, 1, 0, false);
                    }
                }

                try
                {
                    updater = new ToolUpdater(toolUpdate, mUdfCache, true, false);
                    updater.ManageUpdate(logInfo);

                    // The before-state is the untouched copy with the same id, together with the
                    // issued record read before the change (null if there was none). First throws
                    // if no copy with that id is found.
                    events.AddRange(ToolChangeLogger.LogChanges(
                        logUpdate,
                        new WcfToolUpdate()
                        {
                            ToolID = tool.ID,
                            Tool = locationTools.First(pt => pt.ID == toolUpdate.ToolID),
                            UpdateIssuedTool = true,
                            IssuedTool = issuedTool
                        },
                        getParentLocation,
                        logInfo,
                        eventInfo, mUdfCache));

                    // The callback is added only after both the database write and the change
                    // logging have succeeded for this tool.
                    Callbacks.Add(new ToolUpdateCallback(toolUpdate));
                }
                catch (Exception)
                {
                    // The updater is null when the ToolUpdater constructor itself threw; in that
                    // case no message is recorded before the rethrow.
                    if (updater != null)
                    {
                        mErrorMessage = updater.GetPreviousInfo() + "\n" + toolUpdate.LogInfo();
                    }

                    throw;
                }
            }

            // Event logs are written only after the loop, so a failure on any tool stops this
            // method before any of its logs are stored.
            var eventsDb = new EventLogDb(logInfo.DbConnection, true);
            events.ForEach(l => eventsDb.AddEventLog(l));
            // Unlike the scrap updater, this callback is added even when no events were produced.
            Callbacks.Add(new EventLogsUpdateCallback(events.ToArray()));
        }

        public string GetUpdateType()
        {
            return "ToolAbandonServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            // The field names are written as string literals, giving text such as
            // "mDeviceLocationId: 12, mDeactivateAbandonedTools: True".
            return $"{"mDeviceLocationId"}: {mDeviceLocationId}, {"mDeactivateAbandonedTools"}: {mDeactivateAbandonedTools}";
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        public List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            return new List<ToolControlSystem.ValidationError>();
        }
    }
}
