/*
 * Provides two updaters for automation records. The single updater wraps its record in a one-item
 * list for the service, keeps the first record returned, builds the local AutomationUpdater from
 * it and publishes that record's Id. The multi updater only sends its list to the service and
 * keeps the list that comes back.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.EventAggregator;
using Database.UpdateManagers;
using GuiShared.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class AutomationGuiUpdater : AbstractGuiUpdater
    {
        private WcfAutomation mUpdate;
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.AutomationGui;

        public AutomationGuiUpdater(WcfAutomation update)
        {
            mUpdate = update;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            return new AutomationUpdater(mUpdate);
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<AutomationUpdateEvent>().Publish(mUpdate.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // The reply replaces mUpdate, so the manager rebuilt after this call and the published
            // Id both come from the service's version. First throws InvalidOperationException if
            // the service returns an empty list.
            mUpdate = info.ServiceInterface.AutomationUpdate(new List<WcfAutomation>() { mUpdate }).First();
        }
    }

    public class AutomationGuiMultiUpdater : AbstractGuiUpdater
    {
        public System.Collections.Generic.List<WcfAutomation> Updates { get; private set; }

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.AutomationMultiGui;

        public AutomationGuiMultiUpdater(System.Collections.Generic.List<WcfAutomation> updates)
        {
            Updates = updates;
        }

        /// <summary>
        /// For this class, any path that needs the manager throws NotSupportedException. That
        /// includes Validate, GetUpdateInfo and the base ManageUpdate.
        /// </summary>
        protected override IDbUpdateManager GetUpdater()
        {
            throw new System.NotSupportedException();
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            throw new System.NotSupportedException();
        }
        
        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            Updates = info.ServiceInterface.AutomationUpdate(Updates);
        }

        /// <summary>
        /// Skips validation and the local database step and returns no LogInfo, so callers of this
        /// override receive null.
        /// </summary>
        public override Database.ChangeLogging.LogInfo Execute(IDisplayManagerBase info)
        {
            SendUpdateToService(info);
            return null;
        }
    }
}
