/*
 * Routes a user defined field update through the service update flow. The database work goes to a
 * UserDefinedFieldUpdater, and this class supplies a matching callback and a pending update keyed
 * by the field's ID.
 */
using System;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class UserDefinedFieldServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfUserDefinedField mUpdate;

        public UserDefinedFieldServiceUpdater(WcfUserDefinedField update) : base(new UserDefinedFieldUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return new CallbackUpdates.UserDefinedFieldUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The pending update carries the field's ID and the time the caller passes in.
            return new WcfPendingUpdate(PendingUpdateTypes.UserDefinedFieldUpdated, mUpdate.ID, updateTime);
        }
    }
}
