/*
 * Wraps an EmployeeTokenUpdater in the shared service-updater base, passing it the current license
 * from LicenseValidator.GetCurrent(false). Both hooks return null, so this class supplies no
 * pending update and no primary callback of its own.
 */
using System;
using System.Data.Common;
using Database;
using Database.UpdateManagers;
using Database.Update;
using ToolControlService.UpdateManagers;
using ToolControlOperations;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class EmployeeTokenServiceUpdater : AbstractServiceUpdater
    {
        /// <summary>
        /// The license is read once, when this object is constructed, not when the update is
        /// applied.
        /// </summary>
        public EmployeeTokenServiceUpdater(WcfEmployeeToken update) : 
            base(new EmployeeTokenUpdater(update, LicenseValidator.GetCurrent(false)))
        {        
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }
    }
}
