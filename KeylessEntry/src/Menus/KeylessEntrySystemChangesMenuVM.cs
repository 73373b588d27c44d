/*
 * Builds the system changes menu from four entries: add or edit a user, show time info, set up
 * time, and change the service connection. Each entry is guarded differently. Adding users goes
 * through an admin badge scan flow. Time info and time setup are admin-only wrapped items.
 * Changing the service connection needs the AddWifi permission. The optional finished callback is
 * handed to the base menu.
 */
using System;
using Common;
using GuiShared;
using GuiShared.Device;
using GuiShared.ViewModels;
using KeylessEntry.Hardware;
using KeylessEntry.ServiceInterface;
using KeylessEntry.ViewModels;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry.Menus;

internal class KeylessEntrySystemChangesMenuVM : AbstractDeviceMenuVM<IDeviceInfoBase>
{
    private readonly KeylessEntryHardware mHardware;

    public KeylessEntrySystemChangesMenuVM(IDeviceInfoBase info, KeylessEntryHardware hardware, Action finishedCallback = null)
        :base(info, GUIStrings.SystemChanges, finishedCallback: finishedCallback)
    {
        mHardware = hardware;

        // The entry needs Permissions.AddUser, and the badge scan access object is created fresh
        // on every press.
        mMenuOptionsCollection.Add(new MainMenuItem("Add/edit user", Permissions.AddUser, info, () =>
        {
            // Adding users goes through admin badge scan access, whose message says it needs a
            // service connection.
            var badgeAccess = new BadgeScanAdminModeAccess(info, (cb) => new EmployeeAddAtDeviceKeylessEntryVM(mDeviceInfo, cb).Launch(), true, "Not online. Add/edit user requires service connection.");
            // The employee screen is launched only through the callback that the access flow
            // invokes; constructing the access object alone shows nothing.
            badgeAccess.Start();
            
        }, ConditionLocations.KeylessEntrySystemChangesMenuVM_AddUser));

        // Time info and time setup are wrapped in admin-only access, with BadgeScan passed as both
        // permission arguments.
        mMenuOptionsCollection.Add(new MenuItemWrappedAdminOnlyAccess(GUIStrings.TimeInfo, mDeviceInfo, Permissions.BadgeScan, Permissions.BadgeScan, ConditionLocations.KeylessEntrySystemChangesMenuVM_TimeInfo,
            (cb) => new BaseEmbeddedInfoDisplayVM(GUIStrings.TimeInfo, NetworkHelper.GetTimeInfoOutput(), mDeviceInfo, cb).Launch()));

        // Time setup uses the Linux time setup manager and gets the access callback so it can
        // report completion.
        mMenuOptionsCollection.Add(new MenuItemWrappedAdminOnlyAccess(GUIStrings.TimeSetup, mDeviceInfo, Permissions.BadgeScan, Permissions.BadgeScan, ConditionLocations.KeylessEntrySystemChangesMenuVM_TimeSetup,
            (cb) => new TimeSetupManager_Linux(mDeviceInfo, cb).Launch()));
        
        // info.Device.SerialNumber is read when the item is pressed, so a configured device must
        // exist by then. The join overlay receives null join info and launchedAtStartup false.
        mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.Change + ": " + GUIStrings.ServiceConnection, info, Permissions.AddWifi, ConditionLocations.ServiceSettingsMenuVM_RestartChangeConnNameClick,
            (cb) => new JoinServiceOverlayNetVM(info, info.Device.SerialNumber, null, cb, false).Launch(), shortDisplayTitle: "Service Conn"));
    }
}
