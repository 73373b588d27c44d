/*
 * Saves the service parameters locally through ServiceParameterUpdater or sends them to the
 * service, then announces the change. A new SMTP password travels separately from the parameters
 * object and is only used on the service path.
 */
namespace GuiShared.GuiUpdaters
{
    using ToolControlSystem.Wcf;
    using ToolControlSystem.Enums;
    using System.ServiceModel;

    public class ServiceParameterGuiUpdater : AbstractGuiUpdater
    {
        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.ServiceParameterUpdate;

        public WcfServiceParameters Update { get; private set; }

        /// <summary>
        /// Null by default; only the service call reads it.
        /// </summary>
        private string mUpdatedSmtpPassword;

        public ServiceParameterGuiUpdater(WcfServiceParameters parms, string updatedSmtpPassword = null)
        {
            Update = parms;
            mUpdatedSmtpPassword = updatedSmtpPassword;
        }

        protected override void FireEvents(Common.EventAggregator.IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<Events.ServiceParametersUpdateEvent>().Publish(Update);
            // An employee update is published only when authentication settings exist and name an
            // employee; otherwise only the parameters event fires.
            if (Update.AuthenticationParams != null)
            {
                if (Update.AuthenticationParams.EmployeeId.HasValue)
                {
                    eventAggregator.GetEvent<Events.EmployeeUpdateEvent>().Publish(Update.AuthenticationParams.EmployeeId.Value);
                }
            }
        }

        protected override Database.UpdateManagers.IDbUpdateManager GetUpdater()
        {
            return new Database.UpdateManagers.ServiceParameterUpdater(Update, null, false);
        }

        protected override void InternalUpdateToService(IDisplayManagerBase info)
        {
            // Sends the separate password and the base class's employee id override along with the
            // parameters, and keeps the parameters the service returns.
            Update = info.ServiceInterface.ParametersUpdate(Update,mUpdatedSmtpPassword, GetDeviceLoggedInEmployeeIdOverride(info));
        }
    }

}
