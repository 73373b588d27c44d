/*
 * Runs new-device setup in database recovery mode, filling missing setup data from saved device
 * recovery info instead of asking the user. With no serial number set, the saved one is handed to
 * the serial-number handler. Otherwise post-serial loading runs and, if the service computer name
 * is missing, the service is joined with the saved connection parameters. A successful join
 * unlocks the device parameters, saves a restored-from-backup event and then continues with the
 * base success handling. Each failure shows a dialog offering either to turn recovery mode off and
 * reinitialize, or to shut down.
 */
using System;
using System.Data.Common;
using Common;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using Database.Update;
using Database;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlSystem.EventLog.Events.Device;

namespace GuiShared.Device.NewDeviceSetup
{
    public class NewDeviceSetupDbRecover : AbstractNewDeviceSetupDb
    {
        /// <summary>
        /// Saved recovery data that supplies the serial number and the service connection
        /// parameters.
        /// </summary>
        private DeviceRecoveryInfo mDeviceRecoveryInfo;

        public NewDeviceSetupDbRecover(IDeviceInfoBase info, DeviceRecoveryInfo recoveryInfo, INewDeviceSetupPlatformBuilder platformSpecificBuilder) : base(info, platformSpecificBuilder)
        {
            mDeviceRecoveryInfo = recoveryInfo;
        }

        protected override void PromptUserToStartNewDeviceProcess()
        {
            // Recovery mode never prompts the user to start setup, so this path throws.
            throw new NotSupportedException();
        }

        public override void StartSetupProcess()
        {
            if (mInfo.DeviceParameters.SerialNumber == null)
            {
                //Serial Numbers cannot currently be modified after start.  So in some of the more extreme error conditions, it may not exist yet,
                //so we have to pre-populate it and move on.
                Log.Write("Device recovery mode is active, restoring with serial number: " + mDeviceRecoveryInfo.DeviceSerialNumber);
                // The saved number goes through the same base handler used for an entered serial
                // number.
                OnSerialNumberEntered(mDeviceRecoveryInfo.DeviceSerialNumber);
            }
            else
            {
                mInfo.PostSerialNumberValidateInitLoad();
                if (mInfo.DeviceParameters.ServiceConnectionParams.ComputerName == null)
                {
                    //Service Connection Info shouldn't be changed either.  Again, edge case where this is missing, so we pre-populate
                    Log.Write("Device recovery mode is active, validating stored service connection info");
                    LaunchJoinService(new JoinServiceInfo(mDeviceRecoveryInfo.GetServiceConnectionParameters()));
                }
                else
                {
                    // Serial number and computer name are both present, so recovery has nothing to
                    // fill in and the case is shown as unhandled.
                    ShowUnhandledCaseError();
                }
            }
        }

        private void ShowFailure(string failureDetailsString = null)
        {
            // Message layout: the failure line, an optional detail line, a blank line, then the
            // prompt.
            var screen = new DialogOverlayVM(GUIStrings.RecoveryMode + ": " + GUIStrings.Failed + "\n" +
                (string.IsNullOrEmpty(failureDetailsString) ? string.Empty : failureDetailsString + "\n") +
                "\n" + GUIStrings.SelectOptionPrompt, mInfo, (bool x) =>
                {
                    // True comes from the option logged as disabling recovery mode; false leads to
                    // shutdown.
                    if (x)
                    {
                        Log.Write("User selected to disable recovery mode");
                        var recoveryInfo = DeviceRecoveryInfo.GetFromFile();
                        // The cleared flag is written to file before the reinitialize request is
                        // published.
                        recoveryInfo.DeviceRecoveryIsActive = false;
                        recoveryInfo.WriteToFile();
                        mInfo.EventManager.GetEvent<Events.WindowReinitializeRequestEvent>().Publish(new Events.ReinitCustomInfo());
                    }
                    else
                    {
                        Log.Write("User selected device recovery screen");
                        Shutdown("User ended db recovery mode");
                    }
                }, GUIStrings.Exit + ": " + GUIStrings.RecoveryMode + "\n(" + GUIStrings.ManualRecoveryRequired + ")",
                GUIStrings.Shutdown);
            screen.Launch();
        }

        protected override void OnInvalidSerialNumberProvided(ToolControlValidationException e)
        {
            ShowFailure(GUIStrings.SerialNumber + " " + GUIStrings.Invalid);
        }

        protected override void OnNoSerialNumberProvided()
        {
            ShowFailure(GUIStrings.SerialNumber + ": " + GUIStrings.CannotBeBlank);
        }

        protected override void OnServiceJoinFailure()
        {
            ShowFailure();
        }

        protected override void OnServiceJoinSuccess()
        {
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                // The in-memory Locked value and the stored Locked parameter are both set to
                // false.
                mInfo.DeviceParameters.Locked = false;
                new DeviceParametersDb(conn).UpdateSingleParameter(ToolControlSystem.Enums.ParameterNamesDevice.Locked, null, null, null, null, false, false);
            }
            mInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.CorruptDbRestoredFromBackup(mInfo.EventInfo));

            // Base success handling runs last, after the unlock and the event save.
            base.OnServiceJoinSuccess();
        }
    }
}
