/*
 * Wraps StatusTypeUpdater in the service-update pipeline. It returns a StatusTypeUpdateCallback
 * for clients and a StatusType pending-update record keyed by the status type id and update time.
 * Special tasks and validation are inherited unchanged.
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
    public class StatusTypeServiceUpdater : AbstractServiceUpdater
    {
        private WcfStatusType mUpdate;

        public StatusTypeServiceUpdater(WcfStatusType update)
            : base(new StatusTypeUpdater(update, true))
        {

            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new StatusTypeUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(PendingUpdateTypes.StatusType, mUpdate.Id, updateTime);
        }


    }
}
