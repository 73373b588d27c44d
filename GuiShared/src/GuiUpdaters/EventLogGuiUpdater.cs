using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    /// <summary>
    /// Saves event logs to the local database; the service learns of them when the connection
    /// manager sends the event log queue.
    /// </summary>
    public class EventLogGuiUpdater : AbstractGuiUpdater
    {
        private readonly List<WcfEventLog> mLogs;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.EventLogDb;

        public EventLogGuiUpdater(List<WcfEventLog> logs)
        {
            mLogs = logs;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.EventLogUpdater(mLogs);
        }

        /// <summary>
        /// The saved logs are published by ManageUpdate itself.
        /// </summary>
        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            throw new System.NotSupportedException();
        }
    }
}
