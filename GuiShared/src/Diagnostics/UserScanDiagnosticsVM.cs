/*
 * Diagnostics overlay that lists the user scans received while it is open. Construction switches
 * the device to Diagnostics mode and subscribes to scan events on a background thread. Each scan
 * appends a line to Results, writes it to the log and refreshes TestInfo. The clear command resets
 * Results to a one-line summary of the ExcludedFromEmployeeBadgeScan setting, and it runs once at
 * construction. OnFinished reverses the setup by unsubscribing and restoring Normal mode, then
 * invokes the callback with null.
 */
using Common;
using Common.EventAggregator;
using Common.EventAggregator.Events;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.LocalizedText;
using GuiShared.Device;
using GuiShared.Events;
using GuiShared.ViewModels;

namespace GuiShared.Diagnostics
{
    public class UserScanDiagnosticsVM : AbstractStandardDeviceOverlayBaseVM
    {

        /// <summary>
        /// Invoked with null after base.OnFinished; a null callback is allowed.
        /// </summary>
        private readonly Action<object> mCallback;

        private string mTestInfo;


        public UserScanDiagnosticsVM(IDisplayManagerBase info, Action<object> callback)
          : base(GUIStrings.Diagnostics + ": " + GUIStrings.UserScanInputs, info)
        {
            mCallback = callback;

            TestInfo = Info.IdAndTimeStamp();

            ClearResultsCommand = info.CommandFactory.Create((object x) => Results = BuildStringOfSettings(),
                ConditionLocations.UserScanDiagnosticsVM_Command_ClearResults);
            // Run once here so Results starts with the settings line instead of being empty.
            ClearResultsCommand.Execute(null);

            Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
            // The handler runs on a background thread, so Results and TestInfo are set off the UI
            // thread until OnFinished unsubscribes.
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceivedEvent, ThreadOption.BackgroundThread, true);
        }

        protected override void OnFinished()
        {
            // Unsubscribing before restoring Normal mode stops scans from being appended once the
            // overlay closes.
            Info.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceivedEvent);
            Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            base.OnFinished();
            mCallback?.Invoke(null);
        }

        public ICommand ClearResultsCommand { get; }
        private string mResults = string.Empty;
        public string Results
        {
            get => mResults;
            set
            {
                mResults = value;
                OnPropertyChanged(nameof(Results));
            }
        }

        public string TestInfo
        {
            get => mTestInfo;
            private set
            {
                mTestInfo = value;
                OnPropertyChanged(nameof(TestInfo));
            }
        }
        public bool DisplayTestInfo => true;

        private void OnUserScanReceivedEvent(UserScanData scan)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.UserScanDiagnosticsVM_OnUserScanReceivedEvent
                , Info, () =>
                {
                    // For example, value 123 from source X with id 2 gives "123 <localized From> X
                    // (2)" followed by a newline.
                    string scanStr = $"{scan.ScanValue} {GUIStrings.From} {scan.ScanSource} ({scan.SourceId})\n";
                    // Appends instead of replacing, so every scan accumulates until the clear
                    // command resets Results.
                    Results += scanStr;
                    Log.Write(scanStr);

                    TestInfo = Info.IdAndTimeStamp();
                });
        }

        private string BuildStringOfSettings()
        {
            try
            {
                // When Info is not an IDeviceInfoBase, an empty string is returned and clearing
                // leaves Results blank.
                IDeviceInfoBase deviceInfoBase = Info as IDeviceInfoBase;
                if (deviceInfoBase != null)
                {
                    string excludedFromEmployeeBadgeScan;

                    List<UserScanSources> userScanSources = deviceInfoBase.DeviceConfig?.Options?.ExcludedFromEmployeeBadgeScan;
                    // With a non-empty list the entries are joined with ", ", so two sources A and
                    // B give "A, B". A null DeviceConfig gives "ERROR". A present config with a
                    // null Options or a null or empty list gives EventLog.EMPTY_SYMBOL.
                    if (userScanSources?.Count > 0)
                    {
                        excludedFromEmployeeBadgeScan = string.Join(", ", deviceInfoBase.DeviceConfig?.Options?.ExcludedFromEmployeeBadgeScan);
                    }
                    else if (deviceInfoBase.DeviceConfig == null)
                    {
                        excludedFromEmployeeBadgeScan = "ERROR";
                    }
                    else
                    {
                        excludedFromEmployeeBadgeScan = EventLog.EMPTY_SYMBOL;
                    }

                    string settings =
                        $"ExcludedFromEmployeeBadgeScan = {excludedFromEmployeeBadgeScan}\n";

                    return settings;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and "ERROR" becomes the Results text instead of
                // propagating out of the command.
                Log.Write(ex);
                return "ERROR";
            }
        }
    }
}
