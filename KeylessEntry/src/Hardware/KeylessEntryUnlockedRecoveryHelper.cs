using System;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.LockDiagnostics;
using ToolControlSystem.Enums;

namespace KeylessEntry.Hardware;

/// <summary>
/// used for lock fail recovery.  When the product is defaulted to the unlocked state, Gui will attempt to use this type of object
/// to attempt to lock it.  A lock fail message is shown with the "Try lock" button.
/// </summary>
internal class KeylessEntryUnlockedRecoveryHelper : KeylessEntryDeviceStateChanger
{
    internal KeylessEntryUnlockedRecoveryHelper(IDeviceInfoBase deviceInfoBase, Action<ConditionCodes> callback)
        : base(true, deviceInfoBase, callback)
        {
        }

    /// <summary>
    /// The first precondition check reports failure without trying, so the lock-fail dialog appears
    /// before any lock attempt.
    /// </summary>
    private bool mFirstTime = true;

    /// <summary>
    /// return false to auto fire the error callback and stop the recovery state changer
    ///
    /// return true to allow Attempt/Retry to be executed as normal
    /// </summary>
    protected override bool CheckPrecondition()
    {
        if (mFirstTime)
        {
            mFirstTime = false;
            OnSendNewModeResult(CommandResults.Failure);

            return false;
        }

        return true;
    }

    protected override LockFailDialogVM CreateLockFailureDialog()
    {
        // The arguments after the diagnostics callback select the unlocked variant, the opposite
        // of the locked helper.
        return new LockFailDialogVM(mDeviceInfoBase
            , "Unlocked! Check key", "Try lock", this
            , GetDiagnosticsLaunchCallback(), false
            ,true, false, InvokeCancelOnDiagnosticsLaunch
            , enableDiagnostics: true);
    }

    /// <summary>
    /// Diagnostics launch cancels the recovery only when an employee is logged in.
    /// </summary>
    protected override bool InvokeCancelOnDiagnosticsLaunch => mDeviceInfoBase.IsEmployeeLoggedIn;
}
