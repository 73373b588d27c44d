/*
 * Applies a notification change through NotificationUpdater. It gives the base a
 * NotificationsUpdateCallback on the same object, and it supplies no pending update.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class NotificationServiceUpdater : AbstractServiceUpdater
    {
        WcfNotificationUpdate mUpdate;

        public NotificationServiceUpdater(WcfNotificationUpdate update) : 
            base(new Database.UpdateManagers.NotificationUpdater(update, true))
        {
            mUpdate = update;
        }

        /// <summary>
        /// Null: a notification change builds no device pending update here.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new NotificationsUpdateCallback(mUpdate);
        }
    }
}
