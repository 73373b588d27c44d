/*
 * Two local-only tool updaters. ToolGuiUpdater saves a tool update through ToolUpdater and
 * publishes which tools, master tool and maintenance records changed, through a static FireEvents
 * that other code can call without an instance. ToolInstanceMasterToolGuiUpdater moves one tool to
 * a new master tool through ToolInstanceMasterToolUpdater and runs its own Execute. Both throw on
 * the service path.
 */
using Database.ChangeLogging;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class ToolGuiUpdater:AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ToolUpdate;

        public WcfToolUpdate Update { get; private set; }

        private IUserDefinedFieldCacheProvider mUdfCache;
        
        public ToolGuiUpdater(WcfToolUpdate update, IUserDefinedFieldCacheProvider udfCache)
        {
            mUdfCache = udfCache;
            Update = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ToolUpdater(Update,mUdfCache, false, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            FireEvents(eventAggregator, Update);
        }

        /// <summary>
        /// Example: KitTools with ChildIds 3, none and 4 on tool 10 publish [3, 4, 10]; with
        /// KitTools null only [10] is sent.
        /// </summary>
        public static void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator, WcfToolUpdate update)
        {
            if (update.KitTools != null)
            {
                // Kit entries without a ChildId are skipped. The kit's own id is added so the
                // parent refreshes too.
                var ids = update.KitTools.Where(kt => kt.ChildId.HasValue).Select(kt => kt.ChildId.Value).ToList();
                ids.Add(update.ToolID);
                eventAggregator.GetEvent<Events.ToolUpdateEvent>().Publish(ids);
            }
            else
                eventAggregator.GetEvent<Events.ToolUpdateEvent>().Publish(new List<int>() { update.ToolID });
            // MasterToolUpdateEvent carries a tuple whose second item is null; it fires only when
            // the update includes the tool record.
            if (update.Tool != null)
                eventAggregator.GetEvent<Events.MasterToolUpdateEvent>().Publish((new List<int> { update.Tool.MasterToolID },null));
            // Fires even for an empty maintenance array; only null suppresses it.
            if (update.ToolMaintenances != null)
                eventAggregator.GetEvent<Events.ToolMaintenanceUpdateEvent>().Publish(update.ToolID);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            throw new System.NotSupportedException();
        }
    }

    public class ToolInstanceMasterToolGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ToolInstanceMasterToolUpdate;

        private readonly int mNewMasterToolId;

        private readonly int mToolId;

        private readonly EventLogInfo mLogInfo;

        private readonly IUserDefinedFieldCacheProvider mUdfCache;


        public ToolInstanceMasterToolGuiUpdater(int toolId, int newMasterToolId, EventLogInfo logInfo, IUserDefinedFieldCacheProvider udfCache)
        {
            mToolId = toolId;
            mNewMasterToolId = newMasterToolId;
            mLogInfo = logInfo;
            mUdfCache = udfCache;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            // Only the device location and parent location ids are taken from the event log info.
            return new Database.UpdateManagers.ToolInstanceMasterToolUpdater(mToolId, mNewMasterToolId, mLogInfo.DeviceLocationId, mLogInfo.DeviceParentLocationId, mUdfCache);
        }

        public override LogInfo Execute(IDisplayManagerBase info)
        {
            ValidateUpdate(info);
            // When no employee is logged in, -1 is recorded as the employee id instead of failing.
            var logInfo = new LogInfo(info.DbConnectionString, info.CurrentEmployee?.Id ?? -1, DateTime.UtcNow);
            // Uses the event aggregator from info, with the third argument fixed to true.
            ManageUpdate(logInfo, info.EventManager, true);
            return logInfo;
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            // Publishes the tool and maintenance events for mToolId alone, with no master tool
            // event.
            eventAggregator.GetEvent<Events.ToolUpdateEvent>().Publish(new List<int> { mToolId});
            eventAggregator.GetEvent<Events.ToolMaintenanceUpdateEvent>().Publish(mToolId);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            throw new System.NotSupportedException();
        }
    }
}
