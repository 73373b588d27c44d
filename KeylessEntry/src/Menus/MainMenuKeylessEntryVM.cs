/*
 * Builds the keyless-entry main menu and, when activated, mirrors it on the embedded display. The
 * items are device info, audit, optional system changes, diagnostics, shutdown and restart.
 * Shutdown and restart do not act directly; each publishes a ShutdownRequestEvent tagged "Main
 * Menu" with its own shutdown type.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using GuiShared;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;
using KeylessEntry.Hardware;
using KeylessEntry.Audit;
using Common;
using System;
namespace KeylessEntry.Menus
{
    public class MainMenuKeylessEntryVM : AbstractDeviceMenuVM<IDeviceInfoBase>
    {
        private readonly IEmbeddedDisplayController mParentDisplayController;
        public MainMenuKeylessEntryVM(IDeviceInfoBase info, Action systemChangesMenuProvider, Action finishedCallback = null, IEmbeddedDisplayController parentDisplayController = null)
            : base(info, GUIStrings.MainMenu, finishedCallback)
        {
            mParentDisplayController = parentDisplayController;
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.DeviceInfo, () => new DeviceInfoMenuVM(info).Launch(), ConditionLocations.DeviceInfoMainMenuPressed, info));
            // Audit is the only item here given a permission, AccessFunctions.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Audit, Permissions.AccessFunctions, info, () => new AuditKeylessEntryVM(mDeviceInfo).Launch(), ConditionLocations.AuditPressed));
            // System changes appears only when the caller supplies a provider.
            if (systemChangesMenuProvider != null)
            {
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.SystemChanges, systemChangesMenuProvider, ConditionLocations.SystemChangesPressed, info));
            }
            // The hardware is read when Diagnostics is pressed. If the device's interface is not
            // KeylessEntryHardware, the troubleshooting menu gets null and its hardware-dependent
            // items work without it.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Diagnostics, () => new KeylessEntryTroubleshootingMenuVM(info, info.HardwareLayerBase?.HardwareInterface as KeylessEntryHardware).Launch(), ConditionLocations.DiagnosticsMainMenuPressed, info));
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Shutdown, () => Info.EventManager.GetEvent<GuiShared.Events.ShutdownRequestEvent>().Publish(new GuiShared.ShutdownRequestInfo(ShutdownTypes.Shutdown, "Main Menu", false)), ConditionLocations.ShutdownMainMenuPressed, info));
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Restart, () => Info.EventManager.GetEvent<GuiShared.Events.ShutdownRequestEvent>().Publish(new GuiShared.ShutdownRequestInfo(ShutdownTypes.Reboot, "Main Menu", false)), ConditionLocations.HotboxRestartButtonPressed, info));
        }

        public override void Activate()
        {
            // Created only once, and only for a device with an embedded display. It shares this
            // menu's option collection and cancel command, and gets the parent controller passed
            // to the constructor.
            if (Info.EmbeddedDisplay != null && mEmbeddedDisplayController == null)
            {
                EmbeddedDisplayMenuController embeddedMenuObj = new EmbeddedDisplayMenuController(Info, UserInstructions, mMenuOptionsCollection, CancelCommand, 0, mParentDisplayController);
                mEmbeddedDisplayController = embeddedMenuObj;
            }

            base.Activate();
        }
    }
}
