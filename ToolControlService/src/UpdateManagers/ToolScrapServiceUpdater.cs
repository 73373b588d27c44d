/*
 * Deactivates a list of tools by id as one batch. Each id is loaded: a missing id throws a
 * validation exception at once, and a tool that is already deactivated is skipped. An active tool
 * fails if a device controls its location, or if it is a kit child whose parent is not also in the
 * list. Otherwise a deactivated copy is queued with its before-state, a callback and a Deactivated
 * event log. After the loop, one ToolUpdater writes every queued change, and then the logs are
 * stored.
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
using ToolControlSystem.Interfaces;
using Common.EventAggregator;

namespace ToolControlService.UpdateManagers
{
    public class ToolScrapServiceUpdater : IServiceUpdateManager
    {
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();
        /// <summary>
        /// This list is replaced after the batch write with the updates actually sent; tools that
        /// were already deactivated are not in it.
        /// </summary>
        public List<WcfToolUpdate> ExecutedUpdates { get; private set; } = new List<WcfToolUpdate>();

        private readonly List<int> mScrapIdList;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        private readonly string mErrorMessage = String.Empty;

        public ToolScrapServiceUpdater(List<int> scrapIdList, IUserDefinedFieldCacheProvider udfCache)
        {
            mScrapIdList = scrapIdList;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs { get { return true; } }
        public virtual bool GeneratesDevicePendingUpdates { get { return false; } }

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            var toolGetter = new WcfToolGetter(logInfo.DbConnection, null, null);
            var ptDb = new ToolsParentChildDb(logInfo.DbConnection);
            var deviceGetter = new WcfDeviceGetter(logInfo.DbConnection, null, null);
            var locationTreeDb = new LocationTreeDb(logInfo.DbConnection);

            var updates = new List<ToolUpdater.UpdateAndPrevious>();
            var eventLogs = new List<WcfEventLog>();

            foreach (var id in mScrapIdList)
            {
                var tool = toolGetter.GetByPrimaryKey(id);
                if(tool == null)
                {
                    // All writes happen after the loop, so any missing id aborts before anything
                    // is written.
                    throw new ToolControlValidationException(ConditionLocations.ToolScrapGetter, new List<ValidationError>()
                    {
                        new ValidationError(id, ValidationErrorTypes.Update, FieldTypes.ToolId, id.ToString())
                    });
                }

                if(!tool.Deactivated)
                {
                    var errors = new List<ValidationError>();
                    // The device check runs first, and the parent check is an else-branch, so each
                    // tool gets at most one error. Example: list [3, 5] and a tool 5 whose parent
                    // is 7 gives a ParentToolId conflict with value "7".
                    if (deviceGetter.GetByInventoryLocationId(tool.DeviceLocationID) != null)
                    {
                        errors.Add(new ValidationError(id, ValidationErrorTypes.Conflict, FieldTypes.ToolId, id.ToString(), "tool controlled by device"));
                    }
                    else if(tool.ParentToolID != null && !mScrapIdList.Contains(tool.ParentToolID.Value))
                    {
                        errors.Add(new ValidationError(id, ValidationErrorTypes.Conflict, FieldTypes.ParentToolId, tool.ParentToolID.Value.ToString(), "cannot deactivate child of active kit"));
                    }

                    if(errors.Count > 0)
                    {
                        throw new ToolControlValidationException(ConditionLocations.ToolScrapGetter, errors);
                    }

                    // Deactivation is applied to a copy, so the loaded tool stays unchanged as the
                    // before-state passed with the update.
                    var update = new WcfToolUpdate()
                    {
                        ToolID = id,
                        Tool = new WcfTool(tool)
                        {
                            Deactivated = true
                        }
                    };
                    updates.Add(new ToolUpdater.UpdateAndPrevious(update, tool));
                    Callbacks.Add(new ToolUpdateCallback(update));
                    // The event is logged against the logging location found from the tool's home
                    // location.
                    var loggingLocationId = locationTreeDb.GetParentLocationLoggingForLocationId(update.Tool.HomeLocationID);
                    eventLogs.Add(ToolLogBuilder.Deactivated(logInfo.LogTime, logInfo.EmployeeId, update.Tool.ID, update.Tool.HomeLocationID, loggingLocationId));
                }
            }

            // A single updater writes every queued pair in one call. It is still called when no
            // tool needed a change.
            new ToolUpdater(updates, mUdfCache, true).ManageUpdate(logInfo);
            ExecutedUpdates = updates.Select(u => u.Update).ToList();

            var eventsDb = new EventLogDb(logInfo.DbConnection, true);
            foreach(var evt in eventLogs)
            {
                eventsDb.AddEventLog(evt);
            }
            // The event-log callback is added only when at least one tool was deactivated.
            if (eventLogs.Count > 0)
            {
                Callbacks.Add(new EventLogsUpdateCallback(eventLogs.ToArray()));
            }
        }

        public string GetUpdateType()
        {
            return "ToolScrapServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            return $"Deactivating {mScrapIdList.Count} tools: {String.Join(",", mScrapIdList)}";
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        public List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            // Validation is currently done during update. Don't have a way to validate independently
            return new List<ToolControlSystem.ValidationError>();
        }
    }
}
