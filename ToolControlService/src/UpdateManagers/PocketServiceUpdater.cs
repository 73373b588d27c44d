/*
 * Applies a pocket record through PocketUpdater and sends a PocketUpdateCallback.
 */
using Database.UpdateManagers;
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class PocketServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfPocket mUpdate;

        public PocketServiceUpdater(WcfPocket update) : 
            base(new PocketUpdater(update, true, false))
        {
            mUpdate = update;
        }

        /// <summary>
        /// Overridden to false, consistent with GetPendingUpdate returning null; the callback is
        /// still produced.
        /// </summary>
        public override bool GeneratesDevicePendingUpdates => false;

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

		protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new PocketUpdateCallback(mUpdate);
        }
    }
}
