using System;
using GuiShared.Device.Hardware;
using GuiShared.Device.Hardware.Interfaces;
using GuiShared;
using GuiShared.Device.Hardware.LockDiagnostics;
using ToolControlSystem.Enums;

namespace KeylessEntry.Hardware;

/// <summary>
/// used for lock fail recovery.  When the product is defaulted to the locked state, Gui will attempt to use this type of object
/// to attempt to unlock it.  A lock fail message is shown with the "Try Unlock" button.
/// </summary>
internal class KeylessEntryLockedRecoveryHelper : KeylessEntryDeviceStateChanger
{
    internal KeylessEntryLockedRecoveryHelper(IDeviceInfoBase deviceInfoBase, Action<ConditionCodes> callback)
        : base(false, deviceInfoBase, callback)
    {
    }

    /// <summary>
    /// The first precondition check reports failure without trying, so the lock-fail dialog appears
    /// before any unlock attempt.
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
        // The arguments after the diagnostics callback select the locked variant, the opposite of
        // the unlocked helper.
        return new LockFailDialogVM(mDeviceInfoBase
            , "Locked! Check key", "Try Unlock", this
            , GetDiagnosticsLaunchCallback(), true
            ,false, false, InvokeCancelOnDiagnosticsLaunch
            , enableDiagnostics: true);
    }

    /// <summary>
    /// Diagnostics launch cancels the recovery only when an employee is logged in.
    /// </summary>
    protected override bool InvokeCancelOnDiagnosticsLaunch => mDeviceInfoBase.IsEmployeeLoggedIn;
}
