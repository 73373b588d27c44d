/*
 * Applies a list of compartment updates to the local database only; the service step is an empty
 * method. Its own Execute validates, applies and optionally logs through the base ManageUpdate
 * with the caller's employee id. It then publishes the compartment IDs and, when the manager
 * reports any, the associated tool IDs.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.EventAggregator;
using Database.ChangeLogging;
using Database.UpdateManagers;
using GuiShared.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class CompartmentGuiUpdater : AbstractGuiUpdater
    {
        public System.Collections.Generic.List<WcfCompartmentUpdate> Update { get; private set; }
        private EventLogInfo mEventLogInfo;
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.CompartmentGui;
        /// <summary>
        /// Holds the same manager instance the base class caches, so FireEvents can read
        /// AssociatedToolIds. It is set only inside GetUpdater, so it stays null until the manager
        /// is first requested.
        /// </summary>
        private CompartmentUpdater mUpdater;

        public CompartmentGuiUpdater(System.Collections.Generic.List<WcfCompartmentUpdate> update, EventLogInfo eventLogInfo=null)
        {
            Update = update;
            mEventLogInfo = eventLogInfo;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            if (mEventLogInfo != null)
            {
                mUpdater = new CompartmentUpdater(Update, mEventLogInfo);
            }
            else
            {
                mUpdater = new CompartmentUpdater(Update);
            }

            return mUpdater;
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<CompartmentUpdateEvent>().Publish(Update.Select(x => x.ID).ToList());
            // FireEvents runs after ManageUpdate, which has already gone through GetUpdater, so
            // mUpdater is set by this point.
            if (mUpdater.AssociatedToolIds.Count > 0)
            {
                eventAggregator.GetEvent<ToolUpdateEvent>().Publish(mUpdater.AssociatedToolIds);
            }
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info) { }

        /// <summary>
        /// Unlike the base Execute, this overload never calls the service. It records
        /// currentEmployeeId instead of -1, and it lets the caller choose whether event logs are
        /// saved and published.
        /// </summary>
        public void Execute(int currentEmployeeId, IEventAggregator eventManager, System.Data.Common.DbConnectionStringBuilder dbConnectionString, bool saveEventLogs=true)
        {
            ValidateUpdate(dbConnectionString);
            LogInfo logInfo = new LogInfo(dbConnectionString, currentEmployeeId, System.DateTime.UtcNow);
            ManageUpdate(logInfo, eventManager, saveEventLogs);
        }
    }
}
