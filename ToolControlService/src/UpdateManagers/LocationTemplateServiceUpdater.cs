/*
 * Applies a location template through LocationTemplateUpdater. It gives the base a
 * LocationTemplateUpdateCallback on the same object and a LocationTemplate pending update keyed by
 * the template's Id.
 */
using System;
using Database;
using Database.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class LocationTemplateServiceUpdater : AbstractServiceUpdater
    {
        /// <summary>
        /// The same object is shared by the callback and the pending-update key.
        /// </summary>
        WcfTemplateUpdate mUpdate;

        public LocationTemplateServiceUpdater(WcfTemplateUpdate update) : 
            base(new Database.UpdateManagers.LocationTemplateUpdater(update, true))        
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new LocationTemplateUpdateCallback(mUpdate);
        }

        /// <summary>
        /// For example, template 9 yields (LocationTemplate, 9, updateTime).
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(
                            ToolControlSystem.Enums.PendingUpdateTypes.LocationTemplate,
                            mUpdate.Id,
                            updateTime);
        }
    }
}
