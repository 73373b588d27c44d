/*
 * Runs a keyless entry audit as an overlay. On activation it offers three choices: complete,
 * exception or cancel. Complete or exception moves it to waiting for a badge scan, and the badge
 * must match the current employee before the audit finishes. The button callbacks, the badge
 * callback and cancel all share one state enum guarded by one lock. The device is marked in use on
 * construction and awaiting use on finish, and the audit's start and outcome are written to the
 * event log.
 */
using System;
using Avalonia.Threading;
using Common;
using System.Collections.Generic;
using GuiShared.Device.Login;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.Events;
using Device = ToolControlSystem.EventLog.Events.Device;
using Events = GuiShared.Events;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using GuiShared;
using GuiShared.Device.Hardware.EmbeddedDisplay;

namespace  KeylessEntry.Audit;

internal class AuditKeylessEntryVM : AbstractStandardDeviceOverlayBaseVM
{
    #region Members

    /// <summary>
    /// Moves from WaitForUserResponse to WaitForBadgeScan to Finish, and back to
    /// WaitForUserResponse on a cancel during the scan wait; read and written only under
    /// mStateLock.
    /// </summary>
    private AuditStates mCurrentState;
    private readonly IDeviceInfoBase mDeviceInfo;
    private readonly object mStateLock = new();
    /// <summary>
    /// null means cancelled, true means complete and false means exception; OnFinished picks the
    /// outcome log entry from this value.
    /// </summary>
    private bool? mUserResponse;
    /// <summary>
    /// Created only once a choice needs a badge scan and the device has an embedded display;
    /// released in OnFinished.
    /// </summary>
    private EmbeddedDisplayController mDisplayController;
    #endregion
    
    #region Constructor
    /// <summary>
    /// The in-use mode and the start log happen here at construction, before Activate shows any
    /// options.
    /// </summary>
    public AuditKeylessEntryVM(IDeviceInfoBase deviceInfo) : base(GUIStrings.Audit, deviceInfo)
    {
        mDeviceInfo = deviceInfo;
        mCurrentState = AuditStates.WaitForUserResponse;

        mDeviceInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.InUse);
        
        //Log the start of Audit
        mDeviceInfo.SaveEventLogToDatabase(Device.AuditLogBuilder.Started(mDeviceInfo.EventInfo));
    }
    #endregion
    
    #region Methods
    public override void Activate()
    {
        ShowAuditOptions();
    }
    
    /// <summary>
    /// The display is released first, and a failure while saving the outcome log is caught, so the
    /// route request and the mode change below still run.
    /// </summary>
    protected override void OnFinished()
    {
        if (mDisplayController != null)
        {
            mDisplayController.Dispose();
            mDisplayController = null;
        }
        
        try
        {
            // For example, pressing Cancel leaves mUserResponse null, so a Failed entry with the
            // text "Audit: Cancelled" is saved.
            switch (mUserResponse)
            {
                case true: mDeviceInfo.SaveEventLogToDatabase(Device.AuditLogBuilder.Completed(mDeviceInfo.EventInfo)); break;
                case false: mDeviceInfo.SaveEventLogToDatabase(Device.AuditLogBuilder.CompleteWithException(mDeviceInfo.EventInfo)); break;
                default: mDeviceInfo.SaveEventLogToDatabase(Device.AuditLogBuilder.Failed(mDeviceInfo.EventInfo, $"{GUIStrings.Audit}: {GUIStrings.Cancelled}")); break;
            }
        }
        catch (Exception e)
        {
            Common.Log.Write(e);
        }

        // Publishes the same route request as OnAuditResponse, but with false instead of true.
        mDeviceInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, nameof(AuditKeylessEntryVM), "Keyless Entry Audit", OnBadgeScan));
        mDeviceInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.AwaitingUse);
        
        base.OnFinished();
    }

    /// <summary>
    /// Each button calls OnAuditResponse with true, false or null. If building or launching the
    /// dialog throws, the base cancel runs directly, skipping this class's override and its state
    /// handling.
    /// </summary>
    private void ShowAuditOptions()
    {
        try
        {
            List<ScreenObjectSelectorDisplay> options = new()
            {
                new ScreenObjectSelectorDisplay($"{GUIStrings.Complete} {GUIStrings.OK}", () => OnAuditResponse(true), mDeviceInfo),
                new ScreenObjectSelectorDisplay($"* {GUIStrings.Exception} *", () => OnAuditResponse(false), mDeviceInfo),
                new ScreenObjectSelectorDisplay(GUIStrings.Cancel, () => OnAuditResponse(null), mDeviceInfo)
            };

            DialogMultiButtonVM vm = new(mDeviceInfo, $"{GUIStrings.Audit} {GUIStrings.Active}", options);
            vm.Launch();
        }
        catch (Exception e)
        {
            Common.Log.Write(e);
            base.CancelCommandExecute();
        }
    }
    
    protected override void CancelCommandExecute()
    {
        lock (mStateLock)
        {
            // A cancel while waiting for a badge goes back to the three options instead of ending
            // the audit. mUserResponse keeps the earlier choice until the next response or a
            // cancel replaces it.
            if (mCurrentState == AuditStates.WaitForBadgeScan)
            {
                mCurrentState = AuditStates.WaitForUserResponse;
                ShowAuditOptions();
            }
            else
            {
                // Clearing mUserResponse makes OnFinished log a Failed outcome even if a choice
                // was made earlier.
                Common.Log.Write("Audit cancelled");
                mCurrentState = AuditStates.Finish;
                mUserResponse = null;
                base.CancelCommandExecute();
            }
        }
    }
    
    /// <summary>
    /// Acts only in WaitForUserResponse; a response in any other state is logged as an error and
    /// dropped.
    /// </summary>
    void OnAuditResponse(bool? result)
    {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Audit_UserResponse, mDeviceInfo, () =>
            {
                lock (mStateLock)
                {
                    if (mCurrentState != AuditStates.WaitForUserResponse)
                    {
                        Common.Log.Write(Common.Log.Type.ERROR, $"Not expecting to receive user response when state is {mCurrentState}");
                        return;
                    }

                    mUserResponse = result;

                    if (result.HasValue) // User completed audit process or submitted exception
                    {
                        // The state changes before the scan route is published, so a scan arriving
                        // through OnBadgeScan finds WaitForBadgeScan.
                        mCurrentState = AuditStates.WaitForBadgeScan;
                        UserInstructions = GUIStrings.ScanBadgeToCompleteProcess;
                        mDeviceInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, nameof(AuditKeylessEntryVM), "Keyless Entry Audit", OnBadgeScan));
                        // A controller already exists when the user cancelled out of the scan wait
                        // and chose again, so it is reused with updated text.
                        if (mDisplayController == null)
                        {
                            if (mDeviceInfo.EmbeddedDisplay != null)
                            {
                                mDisplayController = new EmbeddedDisplayController(mDeviceInfo, this.CancelCommand,  GUIStrings.Audit, GUIStrings.ScanBadgeToCompleteProcess);
                            }
                        }
                        else
                        {
                            mDisplayController?.TextUpdated(GUIStrings.ScanBadgeToCompleteProcess, false);
                        }
                    }
                    else // User cancelled process
                    {
                        Common.Log.Write("Audit cancelled");
                        mCurrentState = AuditStates.Finish;
                        FinishType = OverlayFinishTypes.Cancel;
                        // Finishes directly with a Cancel finish type instead of going through
                        // CancelCommandExecute.
                        OnFinished();
                    }
                }
            }, null);
        }
    
    /// <summary>
    /// Scans that arrive in any state other than WaitForBadgeScan are ignored without logging.
    /// </summary>
    void OnBadgeScan(UserScanData data)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Audit_BadgeScan, mDeviceInfo, () =>
        {
            lock (mStateLock)
            {
                if (mCurrentState != AuditStates.WaitForBadgeScan)
                {
                    return;
                }

                // On a match the audit finishes normally. On a mismatch the state stays
                // WaitForBadgeScan so another badge can be scanned, and only the display text
                // changes, which is skipped when there is no display.
                AbstractLogInPermissionChecker.BadgeMatchesEmployee(mDeviceInfo, mDeviceInfo.CurrentEmployee, data, () =>
                {
                    mCurrentState = AuditStates.Finish;
                    FinishType = OverlayFinishTypes.Normal;
                    OnFinished();
                }, () =>
                {
                mDisplayController?.TextUpdated(GUIStrings.InvalidScan + ". " + EnumStrings.SoundFiles_ScanBadgeOfPrimaryAuditor, false);

                });
            }
        }, null);
    }
    #endregion
    #region Local Enums
    enum AuditStates
    {
        WaitForUserResponse,
        WaitForBadgeScan,
        Finish,
    }
    #endregion
}
