/*
 * Wraps ShiftUpdater in the service-update pipeline. It returns a ShiftUpdateCallback for clients
 * and a Shift pending-update record keyed by the shift id and update time. Special tasks and
 * validation are inherited from the base class.
 */
using System;
using Database.ChangeLogging;
using Database.UpdateManagers;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlService.UpdateManagers
{
    public class ShiftServiceUpdater : AbstractServiceUpdater
    {
        private WcfShift mUpdate;

        public ShiftServiceUpdater(WcfShift update)
            : base(new ShiftUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new ShiftUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(PendingUpdateTypes.Shift, mUpdate.Id, updateTime);
        }
    }
}
