/*
 * Saves the service parameters and can also change the username of the employee named in the
 * authentication parameters. On the service, it can also change that employee's local login. The
 * SMTP password is held apart from the parameters object and passed to validation, change logging
 * and the final save. ManageUpdate reads the current parameters into mPreviousItem, deals with the
 * employee, then writes the parameters. On the service, the employee events are written to the
 * event log and copied to RecordedEvents, and the login is cleared before the save.
 */
using Common;
using Database.ChangeLogging;
using Database.Update;
using Database.Validators;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.UpdateManagers
{
    public class ServiceParameterUpdater : IDbUpdateManager
    {
        #region Members

        private WcfServiceParameters mUpdate;
        /// <summary>
        /// Null means the password is not being changed; GetUpdateInfo then leaves out the
        /// "Password updated" note.
        /// </summary>
        private string mSmtpPassword;
        private WcfServiceParameters mPreviousItem;
        private bool mIsService;
        public ConditionLocations ConditionLocation { get; } = ConditionLocations.ValidationErrors | ConditionLocations.Updates | ConditionLocations.UpdateController | ConditionLocations.UpdateBuilder;
        List<WcfEventLog> mRecordedEvents = new List<WcfEventLog>();

        #endregion

        #region Constructor

        public ServiceParameterUpdater(WcfServiceParameters update, string smtpPassword = null, bool useDbIdentity = false)
        {
            mUpdate = update;
            mSmtpPassword = smtpPassword;
            // The useDbIdentity argument is stored as the flag for running on the service.
            mIsService = useDbIdentity;
        }

        #endregion

        #region IDbUpdateManager

        public string GetUpdateType()
        {
            return "ServiceParameterUpdater";
        }

        public string GetUpdateInfo()
        {
            // Only the fact that the password changed is logged, never its value, e.g. "Password
            // updated; " followed by the parameters' log info.
            return (mSmtpPassword == null ? string.Empty : "Password updated; ") + (mUpdate?.LogInfo() ?? "(Empty)");
        }

        public string GetPreviousInfo()
        {
            return mPreviousItem?.LogInfo() ?? "(Empty)";
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            return ServiceParametersChangeLogger.LogChanges(mUpdate, mSmtpPassword, mPreviousItem, logInfo);
        }

        public List<WcfEventLog> RecordedEvents
        {
            get
            {
                return mRecordedEvents;
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfServiceParametersValidator.Validate(mUpdate, mSmtpPassword, logInfo.DbConnection, mIsService);
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            ServiceParametersDb dbsp = new ServiceParametersDb(logInfo.DbConnection);
            mPreviousItem = dbsp.GetServiceParameters();
            //see if we need to update username
            if (mUpdate.AuthenticationParams != null && mUpdate.AuthenticationParams.EmployeeId != null)
            {
                // Both the username event and any access events are gathered here; they are stored
                // only on the service.
                List<WcfEventLog> eventsToLog = new List<WcfEventLog>();
                EmployeeDb dbe = new EmployeeDb(logInfo);
                var employee = dbe.GetById(mUpdate.AuthenticationParams.EmployeeId.Value);
                // An unchanged username skips both the event and the employee write.
                if (employee.UserName != mUpdate.AuthenticationParams.EmployeeUserName)
                {
                    // The event is built from the old name before the employee object is changed.
                    eventsToLog.Add(EmployeeLogBuilder.UsernameChanged(logInfo.LogTime, logInfo.EmployeeId, employee.Id, employee.HomeLocationId, employee.UserName, mUpdate.AuthenticationParams.EmployeeUserName));
                    employee.UserName = mUpdate.AuthenticationParams.EmployeeUserName;
                    dbe.Update(employee);
                    if (mIsService)
                    {
                        // On the service, every active device gets a pending update naming this
                        // employee, so the username change reaches them.
                        new PendingUpdateDb(logInfo.DbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.ServiceDBChange | PendingUpdateTypes.UserUpdated, employee.Id, logInfo.LogTime));
                    }
                }
                if (mIsService)
                {
                    // Only local mode writes the login as the employee's PwHash, with no forced
                    // password change.
                    if (mUpdate.AuthenticationParams.Mode == AuthenticationMode.Local)
                    {
                        //get changeLogs for EmployeeAccess
                        EmployeeAccessDb dbea = new EmployeeAccessDb(logInfo.DbConnection);
                        //this could probably be optimized by prefetching all Employee Access and passing that in
                        eventsToLog.AddRange(EmployeeUpdater.UpdateEmployeeAccess(employee.Id, employee.HomeLocationId, dbea, new WcfEmployeeAccess { EmployeeId = employee.Id, Delete = false, ForcePwChange = false, PwHash = mUpdate.AuthenticationParams.Login }, logInfo));

                    }
                    // Outside the service this block is skipped, so the username change is still
                    // written but its event is not stored here.
                    EventLogDb dbevent = new EventLogDb(logInfo.DbConnection, mIsService);
                    foreach (var goodEvent in eventsToLog)
                    {
                        dbevent.AddEventLog(goodEvent);
                    }
                    // The same events are kept so the caller can read them from RecordedEvents.
                    mRecordedEvents.AddRange(eventsToLog);
                    //no longer need the login in the object (may possiblly need other params in the future... don't clear entire params)
                    mUpdate.AuthenticationParams.Login = null;
                }
            }
            // On the service the login is already cleared here, so the saved parameters don't
            // carry it; the SMTP password is saved with them.
            dbsp.UpdateServiceParameters(mUpdate, mSmtpPassword);
        }

        #endregion
    }
}
