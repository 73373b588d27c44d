/*
 * Applies a batch of tool changes to the local database through ToolChangeUpdater, then publishes
 * events for the tools, master tools, maintenance records and compartments the batch touched.
 * GetUpdater creates the ToolChangeUpdater and keeps it in mUpdater, because FireEvents also reads
 * the pending updates it produced. The service hook does nothing, so the work happens locally,
 * started by one of the Execute overloads.
 */
namespace GuiShared.GuiUpdaters
{
    using Database.ChangeLogging;
    using Database.UpdateManagers;
    using ToolControlSystem;
    using Common.EventAggregator;
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.Data.Common;
    using System.ServiceModel;
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using ToolControlSystem.Interfaces;
    using Events = GuiShared.Events;

    public class ToolChangeLocalUpdater : AbstractGuiUpdater
    {
        
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ToolChangeUpdate;
        
        private readonly List<WcfToolChangeUpdate> mUpdates;

        private readonly EventLogInfo mEventLogInfo;

        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        /// <summary>
        /// Set only by GetUpdater; FireEvents and FireEventsPostScope read its
        /// ResultingPendingUpdates and throw a NullReferenceException if called before GetUpdater
        /// has run.
        /// </summary>
        private ToolChangeUpdater mUpdater;


        public ToolChangeLocalUpdater(List<WcfToolChangeUpdate> updates, EventLogInfo eventLogInfo,IUserDefinedFieldCacheProvider udfCache)
        {
            mUpdates = updates;
            mEventLogInfo = eventLogInfo;
            mUdfCache = udfCache;
        }

        /// <summary>
        /// Convenience overload whose event log info carries only the device location id.
        /// </summary>
        public ToolChangeLocalUpdater(List<WcfToolChangeUpdate> updates, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache) : this(updates,new EventLogInfo() { DeviceLocationId = deviceLocationId }, udfCache) { }

        protected override IDbUpdateManager GetUpdater()
        {
            mUpdater = new ToolChangeUpdater(mUpdates, mEventLogInfo,mUdfCache);
            return mUpdater;
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            // Example: updates with Ids 5 and 0 plus pending updates for tools 5 and 7 give [5, 0,
            // 5, 7], then [5, 5, 7] after non-positive ids are dropped, then [5, 7], which is sent
            // in one event.
            eventAggregator.GetEvent<Events.ToolUpdateEvent>().Publish(mUpdates.Select(u => u.Id).Concat(mUpdater.ResultingPendingUpdates.Select(pu => pu.ToolId)).Where(id => id > 0).Distinct().ToList());

            var masterToolIds = mUpdates.Where(u => u.ToolChange != null).Select(u => u.ToolChange.MasterToolID).Distinct().ToList();
            if (masterToolIds.Count > 0)
                eventAggregator.GetEvent<Events.MasterToolUpdateEvent>().Publish((masterToolIds,null));

            // One maintenance event per matching update; ids are not deduplicated, so two updates
            // for the same tool publish twice.
            mUpdates.Where(u => (u.ToolMaintenanceChanges != null && u.ToolMaintenanceChanges.Length > 0) || u.ForceMaintenanceUpdateEvent).Select(u => u.Id).ToList().ForEach(id=> eventAggregator.GetEvent<Events.ToolMaintenanceUpdateEvent>().Publish(id));

            var compartmentUpdates = mUpdates.Where(u => u.CompartmentNumberUpdate != null).Select(u => u.CompartmentNumberUpdate.Value).ToList();
            if (compartmentUpdates.Count > 0)
            {
                eventAggregator.GetEvent<Events.CompartmentUpdateEvent>().Publish(compartmentUpdates);
            }
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            //This action shouldn't be possible
        }

        public LogInfo Execute(int currentEmployeeId,  IEventAggregator eventManager, DbConnectionStringBuilder dbConnectionString, bool saveEventLogs = true)
        {
            // Validation runs before the log info is built; the timestamp is taken in UTC.
            ValidateUpdate(dbConnectionString);
            var logInfo = new LogInfo(dbConnectionString, currentEmployeeId, DateTime.UtcNow);
            ManageUpdate(logInfo, eventManager, saveEventLogs);
            return logInfo;
        }

        public void Execute(LogInfo logInfo)
        {
            ManageUpdate(logInfo, true);
        }

        /// <summary>
        /// Lets outside callers publish the same events later; GetUpdater must have run first.
        /// </summary>
        public void FireEventsPostScope(IEventAggregator eventManager)
        {
            FireEvents(eventManager);
        }
    }
}
