/*
 * Applies a pocket change to the local database through a PocketUpdater and announces it by
 * publishing the pocket's ID on PocketUpdateEvent. It fills the hooks that AbstractGuiUpdater
 * declares: GetUpdater supplies the database update manager and FireEvents the notification.
 * InternalUpdateToService throws, so this updater only runs locally through Execute.
 */
namespace GuiShared.GuiUpdaters
{
    using Database.ChangeLogging;
    using Database.UpdateManagers;
    using Common.EventAggregator;
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;
    using System.Collections.Generic;

    public class PocketGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.PocketUpdate;

        public WcfPocket Update { get; private set; }

        public PocketGuiUpdater(WcfPocket update)
        {
            Update = update;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            return new PocketUpdater(Update, false, false);
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.PocketUpdateEvent>().Publish(Update.ID);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            throw new System.NotSupportedException();
        }

        public void Execute(LogInfo logInfo)
        {
            ManageUpdate(logInfo, true);
        }

        /// <summary>
        /// Publishes one PocketUpdateEvent per id, in list order, without needing an updater
        /// instance; a duplicate id is published again, and an empty list publishes nothing.
        /// </summary>
        public static void FireEventsIndependent(IEventAggregator eventAggregator,List<int> pocketIds)
        {
            pocketIds.ForEach(p=> eventAggregator.GetEvent<Events.PocketUpdateEvent>().Publish(p));
        }
    }

}
