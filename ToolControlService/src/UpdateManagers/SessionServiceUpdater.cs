/*
 * Wraps SessionUpdater in the service-update pipeline with neither a client callback nor a
 * pending-update record; it keeps no copy of the update.
 */
using Common.EventAggregator;
using Database.ChangeLogging;
using Database.Update;
using Database.UpdateManagers;
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class SessionServiceUpdater : AbstractServiceUpdater
    {
        public SessionServiceUpdater(WcfSession update)
             : base(new SessionUpdater(update))
        {
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            // Null means no callback is sent to clients for a session change.
            return null;
        }

        protected override WcfPendingUpdate GetPendingUpdate(System.DateTime updateTime)
        {
            return null;
        }
    }
}
