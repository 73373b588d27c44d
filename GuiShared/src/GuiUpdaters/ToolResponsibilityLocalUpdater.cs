/*
 * Applies a tool responsibility update locally through the base
 * AbstractToolResponsibilityGuiUpdater, which receives true as its last constructor argument, and
 * announces the affected tools plus a service connection pulse.
 */
using Common.EventAggregator;
using Database.ChangeLogging;
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class ToolResponsibilityLocalUpdater : AbstractToolResponsibilityGuiUpdater
    {

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ToolReleaseLocalUpdate;

        public ToolResponsibilityLocalUpdater(WcfToolResponsibilityUpdate update, int targetDeviceLocationId, IUserDefinedFieldCacheProvider udfCache) : base(update, targetDeviceLocationId, udfCache, true) { }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            //This action shouldn't be possible
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ToolUpdateEvent>().Publish(mUpdate.ToolIds);
            // Null when no update manager exists; in that case, or when the list is empty, no
            // second event is published.
            var childUpdates = mUpdateManager?.GetAffectedChildToolIds();
            if (childUpdates?.Count > 0)
            {
                eventAggregator.GetEvent<Events.ToolUpdateEvent>().Publish(childUpdates);
            }
            // Published with false every time, after the tool events.
            eventAggregator.GetEvent<Events.ServiceConnectionPulseEvent>().Publish(false);
        }

        public override LogInfo Execute(IDisplayManagerBase info)
        {
            ValidateUpdate(info);
            // Reads info.CurrentEmployee.Id directly, so a current employee must be set.
            var logInfo = new LogInfo(info.DbConnectionString, info.CurrentEmployee.Id, DateTime.UtcNow);
            // The third ManageUpdate argument follows mUpdate.IsReleasing rather than a fixed
            // value.
            ManageUpdate(logInfo, info.EventManager, mUpdate.IsReleasing);
            return logInfo;
        }
    }

}
