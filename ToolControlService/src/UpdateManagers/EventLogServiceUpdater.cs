/*
 * Hands a list of event log records to EventLogUpdater through the shared base. The class builds
 * no device pending update and no primary callback of its own: both of its hooks return null.
 */
using System;
using System.Collections.Generic;
using Database;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
    public class EventLogServiceUpdater : AbstractServiceUpdater
    {
        private List<WcfEventLog> mUpdate;

        public EventLogServiceUpdater(List<WcfEventLog> update) : 
            base(new EventLogUpdater(update))
        {
            mUpdate = update;
            
        }

        /// <summary>
        /// Null here means this updater contributes no primary callback for the stored logs.
        /// </summary>
        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }
    }
}
