/*
 * Saves a location template update locally through LocationTemplateUpdater or through the
 * service's TemplateUpdate call, then publishes the template Id on TemplateUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class TemplateGuiUpdater : AbstractGuiUpdater
    {
        private WcfTemplateUpdate mUpdate;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.TemplateUpdate;

        public TemplateGuiUpdater(WcfTemplateUpdate update)
        {
            mUpdate = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.LocationTemplateUpdater(mUpdate, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.TemplateUpdateEvent>().Publish(mUpdate.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // Overwrites mUpdate with the template update the service sends back, and FireEvents
            // later publishes that update's Id.
            mUpdate = info.ServiceInterface.TemplateUpdate(mUpdate);
        }
    }
}
