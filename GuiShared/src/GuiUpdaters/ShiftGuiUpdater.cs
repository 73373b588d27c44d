/*
 * Saves a shift locally through ShiftUpdater or through the service's ShiftUpdate call, and
 * publishes the shift Id on ShiftUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class ShiftGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ShiftUpdate;

        public WcfShift Update { get; private set; }

        public ShiftGuiUpdater(WcfShift update)
        {
            Update = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ShiftUpdater(Update, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ShiftUpdateEvent>().Publish(Update.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // Stores the returned shift in Update, so from then on callers and FireEvents read the
            // service's copy.
            Update = info.ServiceInterface.ShiftUpdate(Update);
        }
    }

}
