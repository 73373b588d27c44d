/*
 * Saves a unit locally through UnitUpdater or through the service's UnitUpdate call, and publishes
 * its Id on UnitUpdateEvent.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class UnitsGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.UnitUpdate;

        /// <summary>
        /// A public writable field, not a property; InternalUpdateToService overwrites it with the
        /// unit the service returns.
        /// </summary>
        public WcfUnit Update;

        public UnitsGuiUpdater(WcfUnit update)
        {
            Update = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.UnitUpdater(Update, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.UnitUpdateEvent>().Publish(Update.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            Update = info.ServiceInterface.UnitUpdate(Update);
        }
    }
}
