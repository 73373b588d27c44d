/*
 * Two updaters for reports: ReportGuiUpdater handles a report and ScheduledReportGuiUpdater a
 * scheduled report. Each saves either locally through its own database update manager or through
 * the matching service call. Each keeps the object the service returns in Update and publishes
 * that object's Id on its own update event.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class ReportGuiUpdater: AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ReportUpdate;

        /// <summary>
        /// The public getter lets callers read the report as the service returned it after an
        /// update; only this class can replace it.
        /// </summary>
        public WcfReport Update { get; private set; }

        public ReportGuiUpdater(WcfReport update)
        {
            Update = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ReportUpdater(Update, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ReportUpdateEvent>().Publish(Update.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            Update = info.ServiceInterface.ReportUpdate(Update);
        }
    }

    public class ScheduledReportGuiUpdater: AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ScheduledReportUpdate;

        /// <summary>
        /// Replaced by the service's result in InternalUpdateToService, so callers reading it
        /// afterwards get the returned scheduled report.
        /// </summary>
        public WcfScheduledReport Update { get; private set; }

        public ScheduledReportGuiUpdater(WcfScheduledReport update)
        {
            Update = update;
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ScheduledReportUpdateEvent>().Publish(Update.Id);
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ScheduledReportUpdater(Update, false);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            Update = info.ServiceInterface.ScheduledReportUpdate(Update);
        }
    }

}
