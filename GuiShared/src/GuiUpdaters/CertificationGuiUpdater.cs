/*
 * Routes a certification change through the base updater flow: it is validated locally, sent to
 * the service, then the returned certification is written to the local database and its id is
 * published.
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
    public class CertificationGuiUpdater : AbstractGuiUpdater
    {
        private WcfCertification mUpdate;
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.CertificationGui;

        public CertificationGuiUpdater(WcfCertification update)
        {
            mUpdate = update;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            // A new updater is built each time the base clears its cache, so it wraps the
            // service's returned certification.
            return new CertificationUpdater(mUpdate);
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<CertificationUpdateEvent>().Publish(mUpdate.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // Reply replaces mUpdate so the local write and the event id match the service.
            mUpdate = info.ServiceInterface.CertificationUpdate(mUpdate);
        }
    }
}
