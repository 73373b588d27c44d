#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Database;
using Database.Getters;
using GuiShared;
using GuiShared.Events;
using GuiShared.GuiUpdaters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using static ToolControlSystem.Events;
using ToolControlSystem.Wcf;

namespace GuiShared
{

    /// <summary>
    /// Monitors for (somewhat simple) tool maintenance changes and sends out @ToolChangeUpdates.  Simpler than
    /// <see cref="GuiShared.ScheduledRebootMonitor"/>, which is on a 2min timer, this is based on events firing from
    /// system clock ticks or maintenance changed events.
    /// Sends out tool change updates reflecting:
    ///   * Warned status due to maintenance warning crossed
    ///   * Overdue status due to maintenance due date passed
    /// Doesn't update statuses if they're already updated.
    /// </summary>
    public class MaintenanceMonitor
    {
        /// <summary>
        /// Builds the monitor, queues one full status pass right away and subscribes to the events
        /// that can change which tools are warned or overdue. Dispose must be called to drop the
        /// subscriptions and the throttler.
        /// </summary>
        public MaintenanceMonitor(IDeviceInfoBase info)
        {
            mInfo = info;

            // Start the throttler and request an update now.  The throttler updates every 60s; that is the highest
            // frequency at which we would allow it to operate - we can't raise an overdue/warned alert more frequently
            // than maintenance buckets are measured in usage units or days.
            mUpdateAllThrottler = new Common.Throttler(UpdateAllMaintenanceStatusChanges, 60000);
            // The first full pass goes through the throttler as well, so it runs at the
            // throttler's pace rather than inside the constructor.
            mUpdateAllThrottler.RequestAction();

            // Date changes and master maintenance changes both lead to the same full pass. A
            // single-tool change only re-checks that one tool.
            mInfo.EventManager.GetEvent<DateChangedEvent>().Subscribe(OnDateChangedEvent, Common.EventAggregator.Events.ThreadOption.UIThread, true);
            mInfo.EventManager.GetEvent<ToolMaintenanceUpdateEvent>().Subscribe(UpdateMaintenanceStatusForSingleTool, Common.EventAggregator.Events.ThreadOption.UIThread, true);
            mInfo.EventManager.GetEvent<MasterMaintenanceUpdateEvent>().Subscribe(OnMasterMaintenanceChangedEvent, Common.EventAggregator.Events.ThreadOption.UIThread, true);
        }

        /// <summary>
        /// Unsubscribes in the reverse order of subscription. The throttler is disposed first so no
        /// full pass is queued while the handlers are being removed.
        /// </summary>
        public void Dispose()
        {
            mUpdateAllThrottler?.Dispose();
            mInfo.EventManager.GetEvent<MasterMaintenanceUpdateEvent>().Unsubscribe(OnMasterMaintenanceChangedEvent);
            mInfo.EventManager.GetEvent<ToolMaintenanceUpdateEvent>().Unsubscribe(UpdateMaintenanceStatusForSingleTool);
            mInfo.EventManager.GetEvent<DateChangedEvent>().Unsubscribe(OnDateChangedEvent);
        }

        private void OnDateChangedEvent(object data)
        {
            // A date change can move any number of tools past a warning or due date, so every tool
            // has to be re-checked.
            mUpdateAllThrottler.RequestAction(isPeriodicCheck: true);
        }

        private void OnMasterMaintenanceChangedEvent(List<int> masterToolIdList)
        {
            // The id list is not used. A master change can affect any tool linked to it, so a full
            // pass is requested instead.
            mUpdateAllThrottler.RequestAction(isPeriodicCheck: true);
        }

        /// <summary>
        /// Check if any statuses need to change and update from list of tools
        /// Reason for doing this in a single run through: we were spending a lot of our time just
        /// republishing the entire EvtUpdateList for each tool that changed, because every query
        /// takes significant time on an arm architecture.  Just doing this in one batch instead
        /// will massively speed it up
        /// </summary>
        private void UpdateAllMaintenanceStatusChanges()
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.UpdateAllMaintenanceStatusChanges, mInfo, () =>
            {
                Log.Write("Updating Maintenance Status");

                // Collects every warned and overdue apply or clear action across all tools, so
                // they can be sent together after the connection is closed.
                List<WcfToolStatusUpdate> statusChangesToc = new List<WcfToolStatusUpdate>();

                using (var dbConn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    dbConn.Open();

                    // Local time is used to match maintenances against warning and due dates. UTC
                    // is used only to timestamp the status records.
                    var nowLocal = DateTime.Now;
                    var nowUtc = DateTime.UtcNow; // creating this here to try to ensure we don't do anything weird around
                                                  // DST transitions.  Just in case.

                    var maintenanceGetter = new WcfToolMaintenanceGetter(dbConn);
                    var statusGetter = new WcfToolStatusGetter(dbConn);

                    // do tools have maintenance items that are warned, vs currently have the warned status flagged?
                    var toolsShouldHaveWarnedStatus = maintenanceGetter.FilterByWarnedMaintenances(nowLocal).Select(tm => tm.ToolId).Distinct().ToList();
                    // Both sides are lists of tool ids. Except is a set difference, so any
                    // duplicate ids in the current statuses have no effect on the result.
                    var toolsActuallyHaveWarnedStatus = statusGetter.FilterByStatusType(ToolStatuses.MaintenanceWarningDue).Select(ts => ts.ToolID).ToList();

                    // those that should have but don't, immediately apply the status.
                    foreach (var toolId in toolsShouldHaveWarnedStatus.Except(toolsActuallyHaveWarnedStatus))
                    {
                        // The false argument is isClearing, so this applies the flag. Only tools
                        // whose flag is missing get an update, and tools already in the correct
                        // state are left alone.
                        statusChangesToc.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceWarningDue, false, nowUtc));
                    }
                    // those that shouldn't but do, immediately clear it
                    foreach (var toolId in toolsActuallyHaveWarnedStatus.Except(toolsShouldHaveWarnedStatus))
                    {
                        // The true argument clears a warned flag that no current maintenance item
                        // justifies any longer.
                        statusChangesToc.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceWarningDue, true, nowUtc));
                    }

                    // same thing here, for overdue status
                    var toolsShouldHaveOverdueStatus = maintenanceGetter.FilterByOverdueMaintenances(nowLocal).Select(tm => tm.ToolId).Distinct().ToList();
                    var toolsActuallyHaveOverdueStatus = statusGetter.FilterByStatusType(ToolStatuses.MaintenanceOverdue).Select(ts => ts.ToolID).ToList();
                    foreach (var toolId in toolsShouldHaveOverdueStatus.Except(toolsActuallyHaveOverdueStatus))
                    {
                        statusChangesToc.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceOverdue, false, nowUtc));
                    }
                    foreach (var toolId in toolsActuallyHaveOverdueStatus.Except(toolsShouldHaveOverdueStatus))
                    {
                        statusChangesToc.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceOverdue, true, nowUtc));
                    }

                }

                // When nothing differs, no updater runs and no change events are published.
                if (statusChangesToc.Count > 0)
                {
                    // group the status changes into a single change update per tool
                    var changesToc = new List<WcfToolChangeUpdate>();
                    var changesUncommitted = new List<WcfToolChangeUpdate>();

                    // Grouping by tool id means a tool that needs both a warned and an overdue
                    // change gets one change update holding two status updates. For example, four
                    // status changes across three tools become three change updates.
                    foreach (var byIdStatusGrouping in statusChangesToc.GroupBy(su => su.ToolStatus.ToolID))
                    {
                        var wcfChange = new WcfToolChangeUpdate(byIdStatusGrouping.Key, null, null, byIdStatusGrouping.ToArray(), null, null, null);
                        // Tool ids at or above 100000 go into a separate batch and a separate
                        // updater call. A failure there is not caught by the retry below.
                        if (byIdStatusGrouping.Key >= 100000)
                        {
                            changesUncommitted.Add(wcfChange);
                        }
                        else
                        {
                            changesToc.Add(wcfChange);
                        }
                    }

                    if (changesUncommitted.Count > 0)
                    {
                        // The -1 and forceDbWrite arguments are passed the same way in every call
                        // in this class.
                        new ToolChangeLocalUpdater(changesUncommitted, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache)
                            .Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, saveEventLogs: true);
                    }

                    if (changesToc.Count > 0)
                    {
                        // if the updater reports that it will not apply the change, request another pass
                        try
                        {
                            new ToolChangeLocalUpdater(changesToc, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache)
                                .Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, saveEventLogs: true);
                        }
                        catch (ToolControlValidationException validationException)
                        {
                            // Only a WillNotApplyChange error queues another throttled full pass.
                            // Any other validation error is rethrown to the display handler.
                            if (validationException.ValidationErrors.Any(ve => ve.Type == ValidationErrorTypes.WillNotApplyChange))
                            {
                                // Because the request goes through the throttler, repeated
                                // refusals produce at most one pass per throttle period rather
                                // than a tight loop.
                                mUpdateAllThrottler.RequestAction();
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Update the maintenance status (warned/overdue) flags for a single tool, upon request of @ToolMaintenanceUpdateEvent.
        ///
        /// This occurs during certain kinds of edits of maintenance items, and may sometimes cause the list to refresh unnecessarily.
        /// That's slightly slower but should otherwise have no visual effect with the current usages of ToolMaintenanceUpdateEvent.
        /// </summary>
        /// <param name="toolId"></param>
        private void UpdateMaintenanceStatusForSingleTool(int toolId)
        {
            // Serializes single-tool checks, so two events for the same tool cannot both read the
            // old state and both send the same change. This lock does not cover the full pass.
            lock (mUpdateMaintenanceStatusForSingleToolLock)
            {
                ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.UpdateMaintenanceStatusForSingleTool, mInfo, () =>
                {
                    List<WcfToolStatusUpdate> statusChangesToc = new List<WcfToolStatusUpdate>();

                    using (var dbConn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        dbConn.Open();

                        var nowLocal = DateTime.Now;
                        var nowUtc = DateTime.UtcNow; // creating this here to try to ensure we don't do anything weird around
                                                      // DST transitions.  Just in case.

                        var maintenanceGetter = new WcfToolMaintenanceGetter(dbConn);
                        var wcfToolStatusGetter = new WcfToolStatusGetter(dbConn);

                        var currentStatuses = wcfToolStatusGetter.FilterByToolId(toolId);
                        // Unlike the full pass, this loads all warned and overdue maintenances and
                        // filters them in memory for one tool id.
                        bool hasWarnedStatus = currentStatuses.Any(s => s.StatusID == (int)ToolStatuses.MaintenanceWarningDue);
                        bool shouldHaveWarnedStatus = maintenanceGetter.FilterByWarnedMaintenances(nowLocal).Any(tm => tm.ToolId == toolId);

                        // when the status doesn't match, apply or clear it.
                        if (hasWarnedStatus != shouldHaveWarnedStatus)
                        {
                            // Passing hasWarnedStatus as isClearing clears the flag when the tool
                            // has it and applies it when the tool does not, since the two values
                            // differ here.
                            statusChangesToc.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceWarningDue, hasWarnedStatus, nowUtc));
                        }

                        // same thing here, for overdue status
                        bool hasOverdueStatus = currentStatuses.Any(s => s.StatusID == (int)ToolStatuses.MaintenanceOverdue);
                        bool shouldHaveOverdueStatus = maintenanceGetter.FilterByOverdueMaintenances(nowLocal).Any(tm => tm.ToolId == toolId);
                        if (hasOverdueStatus != shouldHaveOverdueStatus)
                        {
                            statusChangesToc.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceOverdue, hasOverdueStatus, nowUtc));
                        }
                    }

                    if (statusChangesToc.Count > 0)
                    {
                        var changes = new List<WcfToolChangeUpdate>()
                    {
                        new WcfToolChangeUpdate(toolId, null, null, statusChangesToc.ToArray(), null, null, null)     
                    };

                        try
                        {
                            new ToolChangeLocalUpdater(changes, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache)
                                .Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, saveEventLogs: true);
                        }
                        catch (ToolControlValidationException ve)
                        {
                            // validation errors are only logged here
                            Log.Write($"Ignoring error caused by assumed remap: {ve}");
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Every update, whether warned or overdue, applied or cleared, is logged with the reason
        /// MaintenanceWarned.
        /// </summary>
        private WcfToolStatusUpdate CreateToolStatusUpdate(int toolId, ToolStatuses statusType, bool isClearing, DateTime timeUTC)
        {
            return new WcfToolStatusUpdate(
                             new WcfToolStatus(toolId, (int)statusType, timeUTC, (int?)null, null, null),
                             null,
                             StatusLogReasons.MaintenanceWarned,
                             isClearing
                             );
        }

        private readonly IDeviceInfoBase mInfo;
        private readonly Common.Throttler mUpdateAllThrottler;
        private readonly object mUpdateMaintenanceStatusForSingleToolLock = new object();
    }



}
