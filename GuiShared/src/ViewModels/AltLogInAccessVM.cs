/*
 * Runs an overlay that grants a privileged access action by putting the hardware into special
 * diagnostics mode on behalf of an authorized employee. Activate runs the optional pre-check, then
 * routes badge scans here and watches for employee changes. Either a logged-out user scans a badge
 * (LaunchIfValidPermission), or a logged-in user with every required permission runs the
 * diagnostics command, and both paths end in RequestDiagnosticsStart. When the hardware reports
 * success, the captured employee is logged in and the access action runs, and its completion
 * callback logs out, ends diagnostics mode and finishes the overlay. mLockObject serializes these
 * paths, and mLaunched stops a second start request while one is pending or running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using GuiShared.Device;
using GuiShared.Device.Employees;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace GuiShared.ViewModels
{
    public class AltLogInAccessVM : AbstractStandardDeviceOverlayBaseVM<object, IDeviceInfoBase>
    {
        private readonly IDeviceInfoBase mInfo;
        /// <summary>
        /// Access action run once diagnostics mode has started; it is handed
        /// CleanupAfterAccessAction, and cleanup and finishing on the success path happen only when
        /// it invokes that callback.
        /// </summary>
        private readonly Action<Action<object>> mAccessActionWithCallback;
        /// <summary>
        /// Invoked last in OnFinished, after event routing and the embedded display controller have
        /// been torn down.
        /// </summary>
        private readonly Action mChainCallback;
        /// <summary>
        /// Optional check run in Activate; a non-null result whose Condition is not Unknown stops
        /// the flow before any badge routing is requested.
        /// </summary>
        private readonly Func<ConditionInfo> mPreCheckCall;

        public AltLogInAccessVM(string title, IDeviceInfoBase info, List<Permissions> requiredPermissions, Action<Action<object>> accessActionWithCallback, Func<ConditionInfo> preCheckCall, Action chainCallback)
            : base(title, info, HelpMenuKey.None, false, 0, false, true, false, false, false, false)
        {
            mInfo = info;
            RequiredPermissions = requiredPermissions;
            OnPropertyChanged(nameof(RequiredPermissions));
            mAccessActionWithCallback = accessActionWithCallback;
            mChainCallback = chainCallback;
            mPreCheckCall = preCheckCall;
            if (mInfo.EmbeddedDisplay != null)
            {
                // The controller only exists when the device has an embedded display; it gets the
                // cancel and diagnostics commands so the device buttons can close the overlay or
                // start diagnostics.
                mEmbeddedDisplayController = new EDC_ClosePlusExecuteCommand(mInfo, CancelCommand, DiagnosticsCommand, title);
            }
        }

        public List<Permissions> RequiredPermissions { get; }

        /// <summary>
        /// Set when a diagnostics start is requested and cleared only when that start fails, so the
        /// command and a badge scan cannot both request a start.
        /// </summary>
        private volatile bool mLaunched = false;
        private readonly object mLockObject = new object();
        /// <summary>
        /// Employee and permission snapshot taken before the start request and applied as the
        /// logged-in identity once diagnostics mode has started.
        /// </summary>
        private WcfEmployee mDiagnosticsEmployee = null;
        private bool[] mPermissions = null;
        private string mMessageText;
        private bool mPreCheckPassed = false;

        private GuiShared.Device.Hardware.EmbeddedDisplay.EmbeddedDisplayController mEmbeddedDisplayController;

        protected override void CancelCommandExecute()
        {
            // Ends special diagnostics mode before the base cancel, so cancelling also takes the
            // hardware out of that mode.
            mInfo.HardwareLayerBase.EndSpecialDiagnosticsMode();
            base.CancelCommandExecute();
        }

        public string MessageText
        {
            get
            {
                return mMessageText;
            }
            set
            {
                mMessageText = value;
                OnPropertyChanged(nameof(MessageText));
            }
        }

        protected override ICommand DiagnosticsCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
        {
            // Can execute only when someone is logged in, that employee holds every required
            // permission (the permission list is indexed by each enum's integer value), and the
            // pre-check passed; a null RequiredPermissions disables it.
            return Info.CommandFactory.Create<AltLogInAccessVM, bool, IReadOnlyList<bool>, List<Permissions>, bool>(
                (object x) => this.DiagnosticsCommandExecute(),
                this,
                x => x.Info.IsEmployeeLoggedIn, 
                y => y.Info.CurrentEmployeePermissionsAtDevice,
                z => z.RequiredPermissions,
                w => w.PreCheckPassed,
                (x, y, z, w) => x && (z?.All(p => y[(int)p]) ?? false) && w,
                defaultLocation, HandlerType.DisplayOverlay_Background);
        }

        protected override void DiagnosticsCommandExecute()
        {
            lock (mLockObject)
            {
                // Quick check under the lock; RequestDiagnosticsStart checks again and logs when a
                // start was already requested.
                if (!mLaunched)
                {
                    RequestDiagnosticsStart();
                }
            }
        }

        private void RequestDiagnosticsStart()
        {
            lock (mLockObject)
            {
                if (mLaunched)
                {
                    Log.Write("Diagnostics already requested, returning");
                    return;
                }

                if (!mPreCheckPassed)
                {
                    Log.Write("Pre check not passed, returning");
                    return;
                }

                // A logged-in employee takes priority and overwrites any badge-scanned snapshot; a
                // logged-out caller goes on only if LaunchIfValidPermission already stored a
                // scanned employee.
                if (Info.IsEmployeeLoggedIn)
                {
                    mDiagnosticsEmployee = Info.CurrentEmployee;
                    mPermissions = mInfo.CurrentEmployeePermissionsAtDevice.ToArray();
                }
                else if (mDiagnosticsEmployee == null)
                {
                    // user is logged out and is not launching a diagnostics request
                    // just return and try again later
                    RefreshInstructions();
                    return;
                }

                // Set before the hardware call so that any later request, and the result callback,
                // see the start as already requested.
                mLaunched = true;
                mInfo.HardwareLayerBase.StartSpecialDiagnosticsMode(OnDiagnosticsModeStartResult);
                RefreshInstructions();
            }
        }

        private void OnDiagnosticsModeStartResult(ConditionCodes result)
        {
            lock (mLockObject)
            {
                // ConditionCodes.Unknown counts as success here, as it does for the pre-check in
                // Activate.
                if (result == ConditionCodes.Unknown)
                {
                    // The captured employee is logged in with the snapshot permissions, so the
                    // access action runs under that identity even when it came from a badge scan
                    // while logged out.
                    mInfo.SetLoggedInEmployee(mDiagnosticsEmployee, mPermissions);
                    mAccessActionWithCallback?.Invoke(CleanupAfterAccessAction);
                }
                else
                {
                    // failure
                    new ErrorMessageOverlayVM(new ConditionInfo(result, ConditionLocations.AltLogInAccessVM_DiagnosticsModeStartResult), mInfo).Launch();
                    // Resets the state so another attempt can be made; the error overlay is
                    // launched separately and this overlay stays open.
                    mLaunched = false;
                    mDiagnosticsEmployee = null;
                    mPermissions = null;
                    RefreshInstructions();
                }
            }
        }

        public bool PreCheckPassed
        {
            get => mPreCheckPassed;
            set
            {
                mPreCheckPassed = value;
                OnPropertyChanged(nameof(PreCheckPassed));
            }
        }

        public override void Activate()
        {
            // run the optional pre-check before bringing up the scan badge instructions
            var preCheckResult = mPreCheckCall?.Invoke();
            // A null result, or one whose Condition is Unknown, counts as a pass; for example,
            // with no pre-check delegate the result is null and PreCheckPassed becomes true.
            if (preCheckResult != null && preCheckResult.Condition != ConditionCodes.Unknown)
            {
                PreCheckPassed = false;
                Log.Write(preCheckResult.DevInfo());
                MessageText = $"{preCheckResult.ShortDisplay}\n{preCheckResult.Details}";
            }
            else
            {
                PreCheckPassed = true;
                // Asks login routing to send badge scans to OnUserScanDataEvent; OnFinished
                // publishes the matching request with false to release them.
                Info.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new Device.Login.LogInScanRouteRequest(true, nameof(AltLogInAccessVM), "alt login access special function", OnUserScanDataEvent));
                Info.EventManager.GetEvent<Events.CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdated, true);
                RefreshInstructions();
            }
        }

        private void OnCurrentEmployeeUpdated(WcfEmployee newEmployee)
        {
            RefreshInstructions();
        }

        private void RefreshInstructions()
        {
            string embeddedDisplayInstructions;
            if (Info.IsEmployeeLoggedIn)
            {
                // Once a start is requested, a logged-in user is told to log out to continue,
                // using the hardware's own message when it does not support logout.
                if (mLaunched)
                {
                    embeddedDisplayInstructions = "Working...";
                    if (mInfo.HardwareLayerBase.SupportsLogout)
                    {
                        MessageText = GUIStrings.CompleteLogOutToContinue;
                    }
                    else
                    {
                        MessageText = mInfo.HardwareLayerBase.LogOutMessage;
                    }
                }
                else if (!RequiredPermissions.All(p => mInfo.CurrentEmployeePermissionsAtDevice[(int)p]))
                {
                    // Reached when the employee lacks at least one required permission, found by
                    // the same index check as the command's can-execute rule.
                    MessageText = GUIStrings.InsufficientPermissions;
                    embeddedDisplayInstructions = "You don't have permission";
                }
                else
                {
                    MessageText = $"{GUIStrings.DiagnosticsStartRequiresEndSession}\n{GUIStrings.DiagnosticsStartInstructions}";
                    embeddedDisplayInstructions = "Press OK to start";
                }
            }
            else
            {
                MessageText = GUIStrings.ScanBadgeForAccess;
                embeddedDisplayInstructions = "Scan badge to start";
            }

            // Screen text is always updated; the short English instruction goes only to an
            // embedded display when one exists.
            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.TextUpdated(embeddedDisplayInstructions, false, false);
            }
        }

        protected override void OnFinished()
        {
            // Releases the badge routing and the employee subscription taken in Activate; this
            // also runs when the pre-check failed and neither was taken.
            Info.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new Device.Login.LogInScanRouteRequest(false, nameof(AltLogInAccessVM), "alt login access special function", OnUserScanDataEvent));
            Info.EventManager.GetEvent<Events.CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdated);
            if (mEmbeddedDisplayController != null)
            {
                mEmbeddedDisplayController.Dispose();
                mEmbeddedDisplayController = null;
            }
            base.OnFinished();
            // The chain callback runs after the base teardown, so the next step starts with this
            // overlay already finished.
            mChainCallback?.Invoke();
        }

        private void OnUserScanDataEvent(UserScanData data)
        {
            // exceptions are displayed as an un-cancellable error message before executing this callback so we can exit this callback with them
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.AltLogInAccessVM_OnUserScanDataEvent, Info, () =>
            {
                LaunchIfValidPermission(data);
            });
        }

        private void LaunchIfValidPermission(UserScanData data)
        {
            lock (mLockObject)
            {
                // Badge scans are ignored once a start is requested, or while someone is logged
                // in, because the logged-in path uses the diagnostics command instead.
                if (mLaunched || Info.IsEmployeeLoggedIn)
                {
                    return;
                }

                // On success this returns the scanned employee and that employee's permission
                // array at this device's location.
                bool passed = BadgeScanHelpers.BadgePermissionCheck(mInfo, data, mInfo.DeviceLocation.Id, RequiredPermissions, out var scannedEmployee, out var permissions);
                if (passed)
                {
                    Log.Write($"Employee {scannedEmployee.Id} ({scannedEmployee.DisplayName}) has permissions {string.Join(",", RequiredPermissions)}, launching alt log in access");
                    mDiagnosticsEmployee = scannedEmployee;
                    mPermissions = permissions;
                    // Called while holding the lock; C# locks are re-entrant on the same thread,
                    // so the nested lock in RequestDiagnosticsStart does not block.
                    RequestDiagnosticsStart();
                }
                else
                {
                    // A failed check publishes an error sound and a buzzer request with value 1,
                    // and leaves the overlay waiting for another scan.
                    Info.EventManager.GetEvent<Events.SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Error));
                    Info.EventManager.GetEvent<Events.BuzzerRequestEvent>().Publish(1);
                }
            }
        }

        private void CleanupAfterAccessAction(object a)
        {
            Log.Write("Cleanup alt log in access, restoring logged out state");
            // Reverses the success path of OnDiagnosticsModeStartResult: the temporary login is
            // removed before diagnostics mode ends and the overlay finishes.
            mInfo.SetLoggedOutEmployee();
            mInfo.HardwareLayerBase.EndSpecialDiagnosticsMode();
            // focus events are suppressed when executing alt log in access, so restore focus
            Info.EventManager.GetEvent<Events.LogOutCompleteEvent>().Publish(new object());
            OnFinished();
        }
    }
}
