/*
 * Shows whether this machine answers as a time server and switches that on or off. State comes
 * from querying the time server on localhost: a reply means configured, and no reply means not
 * configured. That result sets mTimeSyncConfigured, which decides which of Enable and Disable can
 * run. Enable and Disable each run a PowerShell script against the Windows time service, wait
 * behind a please-wait dialog, then query again. The new answer is compared with the previous
 * state to decide whether the switch worked.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Input;
using Common;
using GuiShared;
using GuiShared.ViewModels;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Service_Config.UserControls
{
    public class TimeSyncVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        private readonly IServiceConfigScreenManager mManager;
        /// <summary>
        /// True after the last query got a time back. Enable and Disable read it in CanExecute, and
        /// UpdateState uses it to detect a failed switch.
        /// </summary>
        private bool mTimeSyncConfigured;
        private string mSyncStatus;

        public ICommand EnableCommand { get; }
        public ICommand DisableCommand { get; }
        public ICommand RefreshCommand { get; }
        public bool IsChanged { get; set; }

        public string SyncStatus
        {
            get => mSyncStatus;
            set
            {
                if (mSyncStatus != value)
                {
                    mSyncStatus = value;
                    OnPropertyChanged(nameof(SyncStatus));
                }
            }
        }

        /// <summary>
        /// Ignores preference changes; this page's state comes only from the time server query.
        /// </summary>
        public void PreferencesChanged(string propertyName)
        {
        }

        public TimeSyncVM(IServiceConfigScreenManager mgr)
        {
            mManager = mgr;

            // The first query runs before the commands exist, in initial-state mode, so it never
            // throws for an unchanged result.
            RefreshCommandExecute();

            EnableCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.TimeSyncServer, HandlerType.DisplayAsModalDialog, true)
            {
                CanExecuteDelegate = x => !mTimeSyncConfigured,
                ExecuteDelegate = x =>  EnableCommandExecute()
            };

            DisableCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.TimeSyncServerDisable, HandlerType.DisplayAsModalDialog, true)
            {
                CanExecuteDelegate = x => mTimeSyncConfigured,
                ExecuteDelegate = x =>  DisableCommandExecute()
            };

            RefreshCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.TimeSyncServerRefresh, HandlerType.DisplayAsModalDialog, true)
            {
                CanExecuteDelegate = x => true,
                ExecuteDelegate = x => RefreshCommandExecute()
            };
        }

        /// <summary>
        /// Compares the new query result with the previous mTimeSyncConfigured. Outside
        /// initial-state mode, an unchanged result means the last script did not take effect.
        /// Example: after Enable with the flag false, a null reply throws FailedToEnableTimeServer;
        /// after Disable with the flag true, a reply with a time throws FailedToDisableTimeServer.
        /// The throw skips the status update, so the flag keeps its old value and the error goes to
        /// ExceptionDisplayHandler.
        /// </summary>
        private void UpdateState(bool gettingInitialState = false)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.TimeSyncServerEnableTimeServerServiceCall, mManager, () =>
            {
                var timeServerTime = TimeServerHelper.GetTimeServerTime("localhost");

                if (timeServerTime == null)
                {
                    Log.Write("Time server returned a null when requested for current time");

                    if (!gettingInitialState && (!mTimeSyncConfigured))
                    {
                        Log.Write("Failed to enable the service as a time server.");
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.TimeServerNotWorking, ConditionLocations.TimeSyncServerEnableTimeServerServiceCall, GUIStrings.FailedToEnableTimeServer));
                    }

                    SyncStatus = GUIStrings.TimeSyncNotConfigured;
                    mTimeSyncConfigured = false;
                }
                else
                {
                    Log.Write($@"Time server returned time of {timeServerTime}");

                    if (!gettingInitialState && mTimeSyncConfigured)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.TimeServerNotWorking, ConditionLocations.TimeSyncServerEnableTimeServerServiceCall, GUIStrings.FailedToDisableTimeServer));
                    }

                    SyncStatus = GUIStrings.TimeSyncConfigured;
                    mTimeSyncConfigured = true;
                }

                // Re-evaluates CanExecute so Enable and Disable follow the new flag.
                ThreadHelper.RefreshCommandCanExecute();
            });
        }

        private void EnableCommandExecute()
        {
            // Stops the time service if it is running and sets it to start automatically. It then
            // writes the NTP server registry values, adds an inbound firewall rule for NTP and
            // restarts the service.
            var command = 
@"
# First stop the Windows time service
$WindowsTimeService = 'W32Time'
$ntpService = Get-Service -Name $WindowsTimeService

if ($ntpService.Status -eq 'Running')
{
    net stop $WindowsTimeService
}

#Make sure the Windows service startup type is set to auto
Set-Service -Name $WindowsTimeService -StartupType Auto

# Update the Windows Registry to Create a Local NTP Service
$RegistryPath = 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\Parameters'
New-ItemProperty -Path $RegistryPath -Name 'LocalNTP' -Value '1' -PropertyType DWORD -Force

# Update the Windows Registry to Configure the Time Provider
$RegistryPath = 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders\NtpServer'
New-ItemProperty -Path $RegistryPath -Name 'Enabled' -Value '1' -PropertyType DWORD -Force

# Update the Windows Registry to Configure the Announce Flags
$RegistryPath = 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\Config'
New-ItemProperty -Path $RegistryPath -Name 'AnnounceFlags' -Value '5' -PropertyType DWORD -Force

#Add Firewall Rules to Allow NTP
New-NetFirewallRule -DisplayName Allow_NTP_Inbound -Direction Inbound -LocalPort 123 -Protocol UDP -Action Allow

#Restart the Windows time service
net start $WindowsTimeService
";

            LaunchPowerShellCommand(command);
        }

        private void DisableCommandExecute()
        {
            // Stops the service, removes LocalNTP, sets the NTP provider's Enabled value to 0 and
            // rewrites AnnounceFlags, then restarts the service.
            var command =
@"
# First stop the Windows time service
$WindowsTimeService = 'W32Time'
$ntpService = Get-Service -Name $WindowsTimeService

if ($ntpService.Status -eq 'Running')
{
    net stop $WindowsTimeService
}

# Update the Windows Registry to Create a Local NTP Service
$RegistryPath = 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\Parameters'
Remove-ItemProperty -Path $RegistryPath -Name 'LocalNTP'

# Update the Windows Registry to Configure the Time Provider
$RegistryPath = 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders\NtpServer'
New-ItemProperty -Path $RegistryPath -Name 'Enabled' -Value '0' -PropertyType DWORD -Force

# Update the Windows Registry to Configure the Announce Flags
$RegistryPath = 'HKLM:\SYSTEM\CurrentControlSet\Services\W32Time\Config'
New-ItemProperty -Path $RegistryPath -Name 'AnnounceFlags' -Value '10' -PropertyType DWORD -Force

#Restart the Windows time service
net start $WindowsTimeService
";

            LaunchPowerShellCommand(command);
        }

        private void LaunchPowerShellCommand( string command)
        {
            // The whole script is passed inline after -Command inside double quotes, so it must
            // not contain unescaped double quotes; both scripts use single quotes throughout.
            var arguments = $"-NoProfile -Command \"{command}\"";

            var processInfo = new ProcessStartInfo
            {
                FileName = "PowerShell.exe",
                Arguments = arguments,
                WindowStyle = ProcessWindowStyle.Normal
            };

            LaunchProcess(processInfo);
        }

        /// <summary>
        /// Queries in initial-state mode, so Refresh only reports the state and never treats an
        /// unchanged result as an error.
        /// </summary>
        private void RefreshCommandExecute()
        {
            new PleaseWaitVM(() => UpdateState(true), 
                GUIStrings.PleaseWait, 
                mManager, 
                ConditionLocations.TimeSyncServerGetState, 
                null).Launch();
        }

        /// <summary>
        /// Waits for the script to exit inside the please-wait action, then calls UpdateState in
        /// change-detecting mode. That state check is the only test of success, since the process
        /// exit code is not read.
        /// </summary>
        private void LaunchProcess(ProcessStartInfo processInfo)
        {
            new PleaseWaitVM(() =>
            {
                var process = new Process
                {
                    StartInfo = processInfo
                };

                process.Start();

                process.WaitForExit();

                UpdateState();
            }, GUIStrings.PleaseWait, mManager, ConditionLocations.TimeSyncServerLaunchCommand, null).Launch();
        }
    }
}
