/*
 * Saves a work order white list update locally through WorkOrderWhiteListUpdater or through the
 * service, keeping the returned update, and then signals the change.
 */
using System.ServiceModel;
using Common.EventAggregator;
using Database.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class WorkOrderWhiteListGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.WorkOrderWhiteListUpdate;

        private WcfWorkOrderWhiteListUpdate mUpdate;

        public WorkOrderWhiteListGuiUpdater(WcfWorkOrderWhiteListUpdate update)
        {
            mUpdate = update;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            return new WorkOrderWhiteListUpdater(mUpdate);
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            // The event always carries 0 rather than an id, so subscribers learn only that the
            // list changed.
            eventAggregator.GetEvent<Events.WorkOrderWhiteListUpdatedEvent>().Publish(0);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            mUpdate = info.ServiceInterface.WorkOrderWhiteListUpdate(mUpdate);
        }
    }
}
