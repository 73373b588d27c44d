/*
 * Applies a report definition through ReportUpdater. It gives the base a ReportUpdateCallback on
 * the same object and produces no pending update.
 */
using System;
using Database;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using Database.UpdateManagers;

namespace ToolControlService.UpdateManagers
{
    public class ReportServiceUpdater : AbstractServiceUpdater
    {
        WcfReport mUpdate;

        public ReportServiceUpdater(WcfReport update) : 
            base(new Database.UpdateManagers.ReportUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new ReportUpdateCallback(mUpdate);
        }

        /// <summary>
        /// Null: a report change builds no device pending update here; only the callback carries
        /// it.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }
    }
}
