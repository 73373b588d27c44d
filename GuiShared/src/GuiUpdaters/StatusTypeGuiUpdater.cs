/*
 * Saves a status type locally through StatusTypeUpdater or through the service, then publishes its
 * Id on StatusTypeUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class StatusTypeGuiUpdater : AbstractGuiUpdater
    {
        private WcfStatusType mUpdate;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.StatusTypeUpdate;

        public StatusTypeGuiUpdater(WcfStatusType update)
        {
            mUpdate = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.StatusTypeUpdater(mUpdate, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.StatusTypeUpdateEvent>().Publish(mUpdate.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // The returned status type replaces mUpdate; FireEvents reads mUpdate, so once this
            // has run it publishes the returned Id.
            mUpdate = info.ServiceInterface.StatusTypeUpdate(mUpdate);
        }
    }
}
