/*
 * Routes a work order white list update through the service update flow. The database work goes to
 * a WorkOrderWhiteListUpdater, and this class supplies a white list callback and a pending update.
 */
using System;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    internal class WorkOrderWhiteListServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfWorkOrderWhiteListUpdate mUpdate;

        public WorkOrderWhiteListServiceUpdater(WcfWorkOrderWhiteListUpdate update) : base(new WorkOrderWhiteListUpdater(update))
        {
            mUpdate = update;
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The pending update uses 0 as its id, because the update supplies no id here, and is
            // stamped with the caller's time.
            return new WcfPendingUpdate(PendingUpdateTypes.WhiteListUpdated, 0, updateTime);
        }
        
        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return new CallbackUpdates.WorkOrderWhiteListUpdateCallback(mUpdate);
        }
    }
}
