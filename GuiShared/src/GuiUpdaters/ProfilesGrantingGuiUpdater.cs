/*
 * Carries a profile access-granting update either into the local database through
 * ProfilesGrantingUpdater or to the service, and publishes the profile's ID on
 * ProfilesGrantingUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class ProfilesGrantingGuiUpdater : AbstractGuiUpdater
    {
        private WcfProfilesGrantingUpdate mUpdate;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ProfileAccessGivingUpdate;

        public ProfilesGrantingGuiUpdater(WcfProfilesGrantingUpdate update)
        {
            mUpdate = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ProfilesGrantingUpdater(mUpdate, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ProfilesGrantingUpdateEvent>().Publish(mUpdate.ProfileId);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // The service returns the stored update, which replaces mUpdate so that later hooks
            // such as FireEvents read the service's version.
            mUpdate = info.ServiceInterface.ProfilesGrantingUpdate(mUpdate);
        }
    }

}
