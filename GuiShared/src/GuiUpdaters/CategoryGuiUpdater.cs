/*
 * Follows the same pattern as the automation updaters. CategoryGuiUpdater sends one category
 * update wrapped in a list, keeps the first result, builds the local CategoryUpdater from it and
 * publishes the category Id. CategoryGuiUpdates sends a whole list to the service and does nothing
 * locally.
 */
using Common.EventAggregator;
using Database.UpdateManagers;
using GuiShared.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using System.Linq;

namespace GuiShared.GuiUpdaters
{
    public class CategoryGuiUpdater : AbstractGuiUpdater
    {
        private WcfCategoryUpdate mUpdate;
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.CategoryGui;

        public CategoryGuiUpdater(WcfCategoryUpdate update)
        {
            mUpdate = update;
        }

        protected override IDbUpdateManager GetUpdater()
        {
            return new CategoryUpdater(mUpdate);
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<CategoryUpdateEvent>().Publish(mUpdate.Category.Id);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // The reply replaces mUpdate. Because the base class clears its cached manager after
            // this call, the next GetUpdater builds CategoryUpdater from the service's version. An
            // empty reply makes First throw.
            mUpdate = info.ServiceInterface.CategoryUpdates(new List<WcfCategoryUpdate>() { mUpdate }).First();
        }
    }

    public class CategoryGuiUpdates : AbstractGuiUpdater
    {
        public List<WcfCategoryUpdate> Updates { get; private set; }

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.CategoryMultiGui;

        public CategoryGuiUpdates(List<WcfCategoryUpdate> updates)
        {
            Updates = updates;
        }

        /// <summary>
        /// Manager access throws, so Validate, GetUpdateInfo and the base ManageUpdate cannot be
        /// used on the list updater.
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
            Updates = info.ServiceInterface.CategoryUpdates(Updates);
        }

        /// <summary>
        /// Returns null instead of a LogInfo and runs no validation before the service call.
        /// </summary>
        public override Database.ChangeLogging.LogInfo Execute(IDisplayManagerBase info)
        {
            SendUpdateToService(info);
            return null;
        }
    }
}
