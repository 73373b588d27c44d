/*
 * Routes a unit update through the service update flow. The database work goes to a UnitUpdater,
 * and this class supplies a unit callback and a pending update keyed by the unit id.
 */
using System;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class UnitServiceUpdater : AbstractServiceUpdater
    {
        private WcfUnit mUpdate;

        public UnitServiceUpdater(WcfUnit update) : base(new UnitUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return new CallbackUpdates.UnitUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The pending update carries the unit id and the time the caller passes in.
            return new WcfPendingUpdate(PendingUpdateTypes.UnitUpdated, mUpdate.Id, updateTime);
        }
    }
}
