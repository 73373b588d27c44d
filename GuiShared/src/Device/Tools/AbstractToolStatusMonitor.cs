/*
 * Periodically re-evaluates tool statuses that depend on elapsed time and applies the resulting
 * changes through the local tool-change updater. The abstract base owns a two-minute one-shot
 * timer, a pass lock and a tool-update throttler. Each pass stops the timer, asks the subclass for
 * status updates and whether to keep polling, applies the updates, then restarts the timer if
 * asked. Passes run at construction, when the timer fires, on user time changes, and on tool
 * updates through the throttler. PastDueMonitor sets or clears past-due status on issued tools,
 * and StatusExpirationMonitor clears statuses whose expiry time has passed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Common.EventAggregator.Events;
using Common.Timers;
using Database;
using Database.Getters;
using Database.Update;
using GuiShared.GuiUpdaters;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;
using ToolControlSystem;

namespace GuiShared.Device.Tools
{
    public abstract class AbstractToolStatusMonitor
    {
        protected readonly IDeviceInfoBase mInfo;
        /// <summary>
        /// One-shot, so it fires once per Start. UpdateStatusChanges restarts it at the end of any
        /// pass that asks to keep polling.
        /// </summary>
        private OneShotTimer mRefreshTimer;
        private const int REFRESH_TIMER_INTERVAL_MSECS = 120000; //2 minutes.

        readonly object mUpdateStatusChangesLock = new object();

        /// <summary>
        /// Created on the first tool update event to limit how often tool updates trigger a pass.
        /// </summary>
        private Throttler mToolUpdateThrottler;

        public AbstractToolStatusMonitor(IDeviceInfoBase info)
        {
            mInfo = info;
            mRefreshTimer = new OneShotTimer(UpdateStatusChanges, REFRESH_TIMER_INTERVAL_MSECS);
            // LoadParameters runs before the subscriptions and the first pass, so subclass
            // settings are loaded before UpdateStatusChangesSpecific is first called.
            LoadParameters();
            mInfo.EventManager.GetEvent<ToolControlSystem.Events.UserChangedTimeEvent>().Subscribe(OnUserTimeChangedEvent, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<Events.ToolUpdateEvent>().Subscribe(OnToolUpdateEvent, ThreadOption.BackgroundThread, true);

            // The initial pass also starts the timer when the subclass asks for it.
            UpdateStatusChanges();
        }

        public virtual void Dispose()
        {
            // Once the field is null, the ?. calls in UpdateStatusChanges do nothing, so a later
            // pass cannot restart a disposed timer.
            if (mRefreshTimer != null)
            {
                mRefreshTimer.Dispose();
                mRefreshTimer = null;
            }
            mInfo.EventManager.GetEvent<ToolControlSystem.Events.UserChangedTimeEvent>().Unsubscribe(OnUserTimeChangedEvent);
            mInfo.EventManager.GetEvent<Events.ToolUpdateEvent>().Unsubscribe(OnToolUpdateEvent);
            mToolUpdateThrottler?.Dispose();
            mToolUpdateThrottler = null;
        }

        protected void UpdateStatusChanges()
        {
            lock (mUpdateStatusChangesLock)
            {
                // The timer is stopped so it cannot fire during the pass; the lock also serializes
                // passes started by events.
                mRefreshTimer?.Stop();
                // Defaults to true so that an exception during the pass still leaves polling on.
                bool restartTimer = true;
                try
                {
                    List<WcfToolStatusUpdate> pastDueList = new List<WcfToolStatusUpdate>();
                    using (DbConnection dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                    {
                        dbConnection.Open();
                        (pastDueList, restartTimer) = UpdateStatusChangesSpecific(dbConnection);
                    }

                    // Each status update is wrapped in its own tool change update keyed by its
                    // tool id, and all of them are applied in a single updater run.
                    if (pastDueList.Count > 0)
                    {
                        var wcfToolChangeUpdates = new List<WcfToolChangeUpdate>();
                        foreach (var item in pastDueList)
                        {
                            wcfToolChangeUpdates.Add(new WcfToolChangeUpdate(item.ToolStatus.ToolID, null, null, new[] { item }, null, null, null, null));
                        }
                        new ToolChangeLocalUpdater(wcfToolChangeUpdates, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache)
                            .Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }

                // When no restart is requested, polling stops until an event triggers another
                // pass.
                if (restartTimer)
                {
                    mRefreshTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Returns the status updates to apply and whether the timer should run again.
        /// </summary>
        protected abstract (List<WcfToolStatusUpdate>, bool) UpdateStatusChangesSpecific(DbConnection dbConnection);

        protected virtual void LoadParameters()
        {
        }

        protected virtual void OnUserTimeChangedEvent(object a)
        {
            Log.Write("User time changed event, re-evaluating statuses");
            UpdateStatusChanges();
        }

        protected virtual void OnToolUpdateEvent(object a)
        {
            if (mToolUpdateThrottler == null)
            {
                // Tool-update passes are limited to the 5000 ms interval given here.
                mToolUpdateThrottler = new Throttler(UpdateStatusChanges, 5000);
            }
            mToolUpdateThrottler.RequestAction();
        }
    }

    public class PastDueMonitor : AbstractToolStatusMonitor
    {
        /// <summary>
        /// Past-due threshold in minutes; 0 means past-due tracking is off.
        /// </summary>
        private int mPastDueMinutes = 0;

        public PastDueMonitor(IDeviceInfoBase info) : base(info)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            // The service-parameter subscription was made in LoadParameters, so it is removed here
            // after the base cleanup.
            mInfo.EventManager.GetEvent<Events.ServiceParametersUpdateEvent>().Unsubscribe(OnServiceParametersChangedEvent);
        }

        protected override void LoadParameters()
        {
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                mPastDueMinutes = new ServiceParametersDb(conn).GetIssuedToolPastDueMinutes();
            }

            // Subscribed here because LoadParameters is the hook that the base constructor calls.
            mInfo.EventManager.GetEvent<Events.ServiceParametersUpdateEvent>().Subscribe(OnServiceParametersChangedEvent, ThreadOption.BackgroundThread, true);
        }

        private void OnServiceParametersChangedEvent(ToolControlSystem.Wcf.WcfServiceParameters newParams)
        {
            if (newParams.IssuedToolsPastDueTimeLength.HasValue)
            {
                var newMinutes = newParams.IssuedToolsPastDueTimeLength.Value;
                // Only a real change triggers a pass. For example, 60 to 90 re-evaluates while 60
                // to 60 does not; a change to 0 runs the clearing branch.
                if (mPastDueMinutes != newMinutes)
                {
                    Log.Write($"IssuedToolsPastDueTimeLength changed from {mPastDueMinutes} to {newMinutes} minutes, re-evaluating past due status");
                    mPastDueMinutes = newMinutes;
                    UpdateStatusChanges();
                }
            }
        }

        protected override void OnUserTimeChangedEvent(object a)
        {
            // With past due off, time changes and tool updates trigger no pass, but the timer
            // keeps running because this monitor always asks for a restart.
            if (mPastDueMinutes != 0)
            {
                base.OnUserTimeChangedEvent(null);
            }
        }

        protected override void OnToolUpdateEvent(object a)
        {
            if (mPastDueMinutes != 0)
            {
                base.OnToolUpdateEvent(null);
            }
        }

        protected override (List<WcfToolStatusUpdate>, bool) UpdateStatusChangesSpecific(DbConnection dbConnection)
        {
            var statusUpdates = new List<WcfToolStatusUpdate>();
            var utcNow = DateTime.UtcNow;

            if (mPastDueMinutes != 0)
            {
                //Set past due status on Issued Tools AND update Last Used time stamp on Tools that have come off past due.
                var dueDateTime = DateTime.UtcNow - TimeSpan.FromMinutes(mPastDueMinutes);                                                
                var issuedDb = new IssuedToolDb(dbConnection);
                var issuedTools = issuedDb.GetListOfIssuedToolsNeedingPastDueStatusSet(dueDateTime);
                foreach (var t in issuedTools)
                {
                    // Setting update: a PastDue status carrying the issuing employee, with the
                    // final flag false.
                    statusUpdates.Add(new WcfToolStatusUpdate
                        (
                        new WcfToolStatus(t.ToolId, (int)ToolStatuses.PastDue, utcNow, null, t.EmployeeId), null, StatusLogReasons.Manual, false
                        ));
                }
                var toolIdsNeedingLastUsedDateSet = issuedDb.GetToolIdsNeedingPastDueStatusCleared(dueDateTime);
                foreach (var toolId in toolIdsNeedingLastUsedDateSet)
                {
                    // Same status type with no employee and the final flag true, for tools the
                    // query reports as coming off past due.
                    statusUpdates.Add(new WcfToolStatusUpdate
                        (
                            new WcfToolStatus(toolId, (int)ToolStatuses.PastDue, utcNow, null, null), null, StatusLogReasons.Manual, true
                        ));
                }
            }
            else
            {
                //Special case where we disabled Past Due parameters and we need to clear the status from OUT tools.
                var getter = new WcfToolStatusGetter(dbConnection, null, null);
                var pastDueStatuses = getter.FilterByStatusType(ToolStatuses.PastDue);
                var toolIds = pastDueStatuses.Select(ts => ts.ToolID);

                foreach (var toolId in toolIds)
                {
                    statusUpdates.Add(new WcfToolStatusUpdate
                        (
                            new WcfToolStatus(toolId, (int)ToolStatuses.PastDue, utcNow, null, null), null, StatusLogReasons.Manual, true
                        ));
                }
            }
            // Always asks for the timer to restart, including when past due is off.
            return (statusUpdates, true);
        }
    }

    public class StatusExpirationMonitor : AbstractToolStatusMonitor
    {
        /// <summary>
        /// True when the last pass found an expirable status that had not yet expired.
        /// </summary>
        private bool mStatusExpirationPending = false;

        public StatusExpirationMonitor(IDeviceInfoBase info) : base(info)
        {
        }

        protected override (List<WcfToolStatusUpdate>, bool) UpdateStatusChangesSpecific(DbConnection dbConnection)
        {
            var statusUpdates = new List<WcfToolStatusUpdate>();
            var statusGetter = new WcfToolStatusGetter(dbConnection, null, null);
            var statusList = statusGetter.FilterByDataExists();
            var expireable = new List<WcfToolStatus>(statusList.Where(ts => ts.Data.ExpiresAfterMinutes.HasValue));
            foreach (var x in expireable)
            {
                // For example, a status applied at 10:00 UTC with 30 expiry minutes expires at
                // 10:30 and gets an update with the flag true at or after that time.
                var datePlusExpiration = x.DateApplied.AddMinutes(x.Data.ExpiresAfterMinutes.Value);
                if (datePlusExpiration <= DateTime.UtcNow)
                {
                    statusUpdates.Add(new WcfToolStatusUpdate(x, null, StatusLogReasons.Manual, true));
                }
            }
            // For example, 3 expirable statuses with 1 expired leaves 2 pending, so the timer
            // restarts; if all 3 have expired, polling stops.
            mStatusExpirationPending = expireable.Count > statusUpdates.Count;

            return (statusUpdates, mStatusExpirationPending);
        }

        protected override void OnUserTimeChangedEvent(object a)
        {
            // A user time change only matters while some status is still waiting to expire.
            if (mStatusExpirationPending)
            {
                base.OnUserTimeChangedEvent(null);
            }
        }
    }
}
