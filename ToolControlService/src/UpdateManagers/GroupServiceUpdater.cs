/*
 * Routes a group update through the service update flow. The database work goes to a GroupUpdater,
 * and this class supplies a group callback and a pending update keyed by the group's id.
 */
using System;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class GroupServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfGroupUpdate mUpdate;

        public GroupServiceUpdater(WcfGroupUpdate update) : base(new GroupUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return new CallbackUpdates.GroupUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The pending update carries the group id and the time the caller passes in.
            return new WcfPendingUpdate(PendingUpdateTypes.GroupUpdated, mUpdate.Group.Id, updateTime);
        }
    }
}
