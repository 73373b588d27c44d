/*
 * Saves a profile either locally through ProfileUpdater or remotely through the service's
 * ProfileUpdate call, then publishes the profile Id on ProfileUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class ProfilesGuiUpdater : AbstractGuiUpdater
    {
        private WcfProfile mUpdate;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ProfileUpdate;

        public ProfilesGuiUpdater(WcfProfile update)
        {
            mUpdate = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ProfileUpdater(mUpdate, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ProfileUpdateEvent>().Publish(mUpdate.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // Replaces the sent profile with the one returned; FireEvents reads mUpdate, so once
            // this has run it publishes the returned profile's Id.
            mUpdate = info.ServiceInterface.ProfileUpdate(mUpdate);
        }
    }
}
