/*
 * Saves one user-defined field locally through UserDefinedFieldUpdater or sends it to the service,
 * then publishes its ID on UserDefinedFieldUpdateEvent.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared.GuiUpdaters
{
    public class UserDefinedFieldGuiUpdater:AbstractGuiUpdater
    {

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.UserDefinedFieldUpdate;

        private WcfUserDefinedField mUpdate;

        public UserDefinedFieldGuiUpdater(WcfUserDefinedField update)
        {
            mUpdate = update;
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.UserDefinedFieldUpdater(mUpdate, false);
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.UserDefinedFieldUpdateEvent>().Publish(mUpdate.ID);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // The service call takes and returns a list, so the field is wrapped in a one-item
            // list and the first result is kept; an empty result leaves mUpdate null.
            mUpdate=info.ServiceInterface.UserDefinedFieldUpdates(new List<WcfUserDefinedField> { mUpdate }).FirstOrDefault();
        }

    }
}
