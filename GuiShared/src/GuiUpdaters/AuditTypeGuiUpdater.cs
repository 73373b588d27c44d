/*
 * Sends one audit-type update to the service and keeps the object the service returns. It builds
 * the local AuditTypeUpdater from that returned object and publishes AuditTypeUpdateEvent with the
 * audit type's Id.
 */
using Common;
using Common.EventAggregator;
using Database.UpdateManagers;
using GuiShared.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class AuditTypeGuiUpdater : AbstractGuiUpdater
    {
        public WcfAuditTypeUpdate Update { get; private set; }
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.AuditTypeGui;

        public AuditTypeGuiUpdater(WcfAuditTypeUpdate update)
        {
            Update = update;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            return new AuditTypeUpdater(Update);
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<AuditTypeUpdateEvent>().Publish(Update.AuditType.Id);
        }

        /// <summary>
        /// Replacing Update here is what the rebuilt manager and FireEvents read afterwards, since
        /// the base class clears its cached manager right after this call.
        /// </summary>
        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            Update = info.ServiceInterface.AuditTypeUpdate(Update);
        }
    }
}
