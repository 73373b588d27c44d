/*
 * Applies a maintenance type record through MaintenanceTypeUpdater. It gives the base a
 * MaintenanceTypeCallback on the same object and a MaintenanceType pending update keyed by the
 * record's Id.
 */
using System;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class MaintenanceTypeServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfMaintenanceType mUpdate;

        public MaintenanceTypeServiceUpdater(WcfMaintenanceType update) : 
            base(new Database.UpdateManagers.MaintenanceTypeUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new MaintenanceTypeCallback(mUpdate);
        }

        /// <summary>
        /// For example, maintenance type 4 yields (MaintenanceType, 4, updateTime).
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(
                            ToolControlSystem.Enums.PendingUpdateTypes.MaintenanceType,
                            mUpdate.Id,
                            updateTime);
        }
    }
}
