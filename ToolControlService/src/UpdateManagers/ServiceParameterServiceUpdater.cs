/*
 * Fits a service-parameters change into the pipeline. The SMTP password is passed to
 * ServiceParameterUpdater and, when SMTP settings are part of the change, published with them on
 * SmtpParametersUpdatedEvent. Validation adds authentication-parameter checks to the base checks.
 */
using System.Collections.Generic;
using System.Linq;
using Database.ChangeLogging;
using Common.EventAggregator;
using ToolControlService.CallbackUpdates;
using Database.UpdateManagers;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Enums;
using System;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ServiceParameterServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfServiceParameters mUpdate;
        private readonly string mSmtpPassword;

        public ServiceParameterServiceUpdater(WcfServiceParameters update, string smtpPassword) 
            : base(new ServiceParameterUpdater(update, smtpPassword, true))
        {
            mUpdate = update;
            mSmtpPassword = smtpPassword;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new ParametersUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // The id is fixed at 0 because, unlike the per-entity updaters, no entity id is taken
            // from the update.
            return new WcfPendingUpdate(PendingUpdateTypes.ServiceParameters, 0, updateTime);
        }

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            // Publishing happens only when the update carries SMTP settings; the payload is a
            // tuple of those settings and the password.
            if(mUpdate.SmtpParams != null)
            {
                eventAggregator
                    .GetEvent<ServiceEvents.SmtpParametersUpdatedEvent>()
                    .Publish((mUpdate.SmtpParams, mSmtpPassword));
            }

            base.PerformSpecialTasks(eventAggregator, info);
        }

        public override List<ToolControlSystem.ValidationError> Validate(LogInfo logInfo)
        {
            // The base errors come first, followed by the authentication-parameter errors checked
            // against the same database connection.
            return base.Validate(logInfo).Concat(Validators.AuthenticationParamsServiceValidator.ServiceValidate(mUpdate.AuthenticationParams, logInfo.DbConnection)).ToList();
        }
    }
}
