/*
 * Adapts an employee update to the service update flow. The database work goes to an
 * EmployeeUpdater, while this class supplies the employee callback, a pending update keyed by the
 * employee id, and an authorization check that runs before the base validation.
 */
using System;
using System.Collections.Generic;
using Database.Update;
using Database.UpdateManagers;
using ToolControlService.CallbackManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.Validators;
using Common.EventAggregator;
using Database.ChangeLogging;

namespace ToolControlService.UpdateManagers
{
    public class EmployeeServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfEmployeeUpdate mUpdate;
        public EmployeeServiceUpdater(WcfEmployeeUpdate update) : base(new EmployeeUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override CallbackUpdates.ICallbackUpdate GetPrimaryCallback()
        {
            return new CallbackUpdates.EmployeeUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return new WcfPendingUpdate(PendingUpdateTypes.EmployeeUpdated, mUpdate.Employee.Id, updateTime);
        }

        public override List<ValidationError> Validate(LogInfo logInfo)
        {
            // Always validate authorization first
            var errors = WcfEmployeeUpdateValidator.ValidateAuthorization(mUpdate, logInfo);
            // Authorization errors are returned on their own, so the base validation runs only for
            // an authorized update.
            if (errors.Count > 0)
            {
                return errors;
            }

            // Validate normally, maybe errors too
            errors.AddRange(base.Validate(logInfo));
            // The list returned here holds only the base errors, because it was empty before the
            // AddRange.
            return errors;
        }
    }
}
