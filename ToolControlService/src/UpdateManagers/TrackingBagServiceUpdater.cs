/*
 * Creates or deletes a tracking bag by its tag through the service update flow, with no callback
 * and no pending update.
 */
using System;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class TrackingBagServiceUpdater : AbstractServiceUpdater
    {
        public TrackingBagServiceUpdater(string bagTag, bool isDeleting) : base(new TrackingBagUpdater(bagTag, isDeleting))
        {
        }

        /// <summary>
        /// Read from the inner TrackingBagUpdater; the cast holds because the constructor always
        /// passes one to the base.
        /// </summary>
        public int TrackingBagId { get { return ((TrackingBagUpdater)mUpdater).TrackingBagId; } }
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }
    }
}
