/*
 * Applies a profile granting change through ProfilesGrantingUpdater. It gives the base a
 * ProfilesGrantingUpdateCallback on the same object and a ProfilesGranting pending update keyed by
 * the profile rather than by a record id.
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
    public class ProfilesGrantingServiceUpdater : AbstractServiceUpdater  
    {
        WcfProfilesGrantingUpdate mUpdate;

        public ProfilesGrantingServiceUpdater(WcfProfilesGrantingUpdate update) : 
            base(new ProfilesGrantingUpdater(update, false))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new ProfilesGrantingUpdateCallback(mUpdate);
        }

        /// <summary>
        /// Keyed by ProfileId. For example, a change to profile 12 yields (ProfilesGranting, 12,
        /// updateTime), the same key for any grant change on that profile.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(
                            ToolControlSystem.Enums.PendingUpdateTypes.ProfilesGranting,
                            mUpdate.ProfileId,
                            updateTime);              
        }
    }
}
