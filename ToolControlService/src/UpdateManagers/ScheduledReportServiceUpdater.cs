/*
 * Fits a scheduled-report change into the service-update pipeline. ScheduledReportUpdater writes
 * it and a ScheduledReportUpdateCallback goes to clients. No pending-update record is made, and
 * the report id is published on ScheduledReportUpdatedEvent.
 */
using Common.EventAggregator;
using Database.ChangeLogging;
using Database.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ScheduledReportServiceUpdater : AbstractServiceUpdater
    {
        private WcfScheduledReport mUpdate;

        public ScheduledReportServiceUpdater(WcfScheduledReport update)
            : base(new ScheduledReportUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new ScheduledReportUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(System.DateTime updateTime)
        {
            // Null means this change produces no pending-update record.
            return null;
        }

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            // The base implementation is not called here. A null eventAggregator makes this line
            // throw.
            eventAggregator.GetEvent<ServiceEvents.ScheduledReportUpdatedEvent>().Publish(mUpdate.Id);
        }
    }
}
