/*
 * Applies a generic location record through LocationGenericUpdater. It gives the base a
 * LocationGenericUpdateCallback on the same object and a LocationGeneric pending update keyed by
 * the record's Id.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class LocationGenericServiceUpdater : AbstractServiceUpdater    {
        private WcfLocationGeneric mUpdate;

        public LocationGenericServiceUpdater(WcfLocationGeneric update) : 
            base(new Database.UpdateManagers.LocationGenericUpdater(update, true))
        {
            mUpdate = update;            
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new LocationGenericUpdateCallback(mUpdate);
        }

        /// <summary>
        /// For example, a record with Id 5 yields (LocationGeneric, 5, updateTime).
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(
                            ToolControlSystem.Enums.PendingUpdateTypes.LocationGeneric,
                            mUpdate.Id,
                            updateTime);
        }
    }
}
