/*
 * Fits a profile change into the shared service-update pipeline. ProfileUpdater does the database
 * write. This class supplies the client callback and a Profile pending-update record keyed by the
 * profile id. It can also pass the profile id to an optional hook during the special tasks.
 */
using Common.EventAggregator;
using Database.ChangeLogging;
using Database.UpdateManagers;
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ProfileServiceUpdater : AbstractServiceUpdater
    {
        private WcfProfile mUpdate;
        /// <summary>
        /// Optional hook that receives the profile id; it may be null.
        /// </summary>
        private readonly Action<int> mIdUpdateCallback;

        public ProfileServiceUpdater(WcfProfile update, Action<int> idUpdateCallback = null)
            : base(new ProfileUpdater(update, true))
        {
            mUpdate = update;
            mIdUpdateCallback = idUpdateCallback;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new ProfileUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(PendingUpdateTypes.Profile, mUpdate.Id, updateTime);
        }

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            // The hook runs before the base special tasks, and the null-conditional call makes a
            // missing hook a no-op.
            mIdUpdateCallback?.Invoke(mUpdate.Id);

            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
