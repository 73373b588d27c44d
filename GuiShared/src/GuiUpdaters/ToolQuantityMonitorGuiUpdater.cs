/*
 * Saves one tool quantity monitor locally by wrapping it in a one-element array for
 * ToolQuantityMonitorUpdater; it publishes no events and throws if sent to the service.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;

    public class ToolQuantityMonitorGuiUpdater: AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ToolQuanityMonitorUpdate;

        private readonly WcfToolQuantityMonitor mUpdate;

        public ToolQuantityMonitorGuiUpdater(WcfToolQuantityMonitor update)
        {
            mUpdate = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            // The update manager takes an array, so the single monitor is wrapped rather than
            // passed alone.
            return new Database.UpdateManagers.ToolQuantityMonitorUpdater(new WcfToolQuantityMonitor[] { mUpdate});
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            throw new System.NotSupportedException();
        }
    }
}
