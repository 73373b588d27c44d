/*
 * Routes a verification update through the service update flow. The database work goes to a
 * VerificationUpdater, and this class supplies a verification callback and a pending update keyed
 * by the verification id.
 */
using System;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class VerificationServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfVerificationUpdate mUpdate;

        public VerificationServiceUpdater(WcfVerificationUpdate update) : base(new VerificationUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return new CallbackUpdates.VerificationUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The id is taken from the Verification object inside the update, together with the
            // caller's time.
            return new WcfPendingUpdate(PendingUpdateTypes.VerificationUpdated, mUpdate.Verification.Id, updateTime);
        }
    }
}
