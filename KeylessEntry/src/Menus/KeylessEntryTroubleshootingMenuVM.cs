/*
 * Builds the keyless-entry troubleshooting menu. Its items are lock diagnostics, forced
 * re-initialize, service connection, sound test, remote support and low power mode, in that order.
 * The re-initialize, service connection and lock diagnostics items are MenuItemWrappedAccess
 * entries gated by the DiagnosticsTogglePress permission. A static helper builds the lock
 * diagnostics item, and KeylessEntryDeviceStateChanger also calls it.
 */
using System;
using Common;
using GuiShared;
using KeylessEntry.Hardware;
using GuiShared.Device.Hardware.LockStatus;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry.Menus
{
    internal class KeylessEntryTroubleshootingMenuVM : AbstractDeviceMenuVM<IDeviceInfoBase>
    {
        private readonly KeylessEntryHardware mHardware;

        public KeylessEntryTroubleshootingMenuVM(IDeviceInfoBase info, KeylessEntryHardware hardware, Action finishedCallback = null)
            : base(info, GUIStrings.Troubleshooting, finishedCallback)
        {
            mHardware = hardware;

            mMenuOptionsCollection.Add(GetLockDiagnosticsMenuButton(info, mHardware));

            mMenuOptionsCollection.Add(new MenuItemWrappedAccess("Re-initialize", info, Permissions.DiagnosticsTogglePress, ConditionLocations.ReinitializingKeylessEntryDevice, cb =>
            {
                try
                {
                    // Logs the forced re-initialize before asking for a hard re-initialize through
                    // the event manager.
                    info.SaveEventLogToDatabase(ToolControlSystem.EventLog.Events.Device.DiagnosticsLogBuilder.HardwareReinitForced(info.EventInfo));
                    Info.EventManager.GetEvent<GuiShared.Events.WindowReinitializeRequestEvent>().Publish(new GuiShared.Events.ReinitCustomInfo() { IsHardReinit = true });
                }
                finally
                {
                    // The finally block runs the wrapper callback with null even if logging or
                    // publishing throws.
                    cb?.Invoke(null);
                }
            }));

            // A null localized label becomes an empty string.
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ServiceConnection ?? "", info, Permissions.DiagnosticsTogglePress, ConditionLocations.MainMenuFunctionConnectPressed, cb => new GuiShared.Diagnostics.ServiceConnectDiagnosticsVM(info, null, null, cb, ToolControlSystem.Enums.ToolStatuses.KeylessEntry).Launch()));
            // Publishes the same buzzer request that the state changer sends when a lock move
            // fails.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Test + ": " + GUIStrings.Sound, () => info.EventManager.GetEvent<GuiShared.Events.BuzzerRequestEvent>().Publish(1), ConditionLocations.TestSoundPressed, info));
            mMenuOptionsCollection.Add(MenuItemFactory.CreateAllowRemoteSupportItem(info, "Remote Support"));
            // Does nothing when no hardware was passed in.
            mMenuOptionsCollection.Add(new MainMenuItem("Low Power Mode", () => mHardware?.EnterLowPowerMode(), ConditionLocations.PowerCommandLowPressed, info));
        }

        public static IMenuButtonProvider GetLockDiagnosticsMenuButton(IDeviceInfoBase info, KeylessEntryHardware hardware, Action chainedCallback = null)
        {
            MenuItemWrappedAccess retVal = new MenuItemWrappedAccess(GUIStrings.Lock, info, Permissions.DiagnosticsTogglePress, ConditionLocations.PreConditionLockFailed, cb =>
            {
                // Null hardware passes a null interface and null info to the diagnostics view. The
                // precondition delegate checks the same interface, and chainedCallback is passed
                // on unchanged.
                new GuiShared.Device.Hardware.LockDiagnostics.LockBoardLockDiagnosticsVM(info, hardware?.HardwareLayer?.LockBoardPiInterface, hardware?.HwInfo, cb, false).Launch();
            }, () => GuiShared.Device.Hardware.LockDiagnostics.LockBoardLockDiagnosticsVM.PreConditionCheck(hardware?.HardwareLayer?.LockBoardPiInterface), chainedCallback);
            return retVal;
        }
    }
}
