/*
 * Builds the device information menu and fills it with up to four entries: device status, battery
 * info, service ID and wireless info. Each entry, when pressed, creates and launches its own
 * overlay view model. The entries are tagged with ConditionLocations values and need no
 * permission.
 */
using Common;
using GuiShared;
using GuiShared.Device;
using GuiShared.Device.Hardware.BatteryStatus;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using GuiShared.ViewModels;
using KeylessEntry.ViewModels;
using ToolControlSystem.LocalizedText;

namespace KeylessEntry.Menus;

internal class DeviceInfoMenuVM : AbstractDeviceMenuVM<IDeviceInfoBase>
{
    public DeviceInfoMenuVM(IDeviceInfoBase info, IEmbeddedDisplayController parentController = null, bool canExpandEncryption = false)
        : base(info, title: GUIStrings.DeviceInformation)
    {
        // Device status needs a configured device, so it is offered only when one exists.
        if (info.Device != null)
        {
            // The status overlay is built from mDeviceInfo and the menu's embedded display
            // controller, not from the parentController argument.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.DeviceStatusTitle, ToolControlSystem.Enums.Permissions.None, info,
                () => new DeviceStatusKeylessEntryVM(mDeviceInfo, mEmbeddedDisplayController).Launch(), ToolControlSystem.Enums.ConditionLocations.DeviceInfoMainMenuPressed));
        }

        // The 'as' cast yields a null battery monitor when the hardware layer is not an
        // AbstractDeviceStateManagerBase, and the overlay still launches with that null.
        mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.BatteryInfo, ToolControlSystem.Enums.Permissions.None, info,
            () => new BatteryDetailsOverlayVM((info.HardwareLayerBase as AbstractDeviceStateManagerBase)?.BatteryMonitor, info).Launch(), ToolControlSystem.Enums.ConditionLocations.DeviceInfoMainMenuPressed));
        // The access wrapper's callback argument is discarded, so the service info overlay is
        // launched without it.
        mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.ServiceId, info, ToolControlSystem.Enums.Permissions.None, ToolControlSystem.Enums.ConditionLocations.DeviceInfoMenuVM_LaunchServiceScanCode,
            _ => new ServiceInfoVM(mDeviceInfo).Launch()));

        // The second delegate fetches the wireless config output afresh (updateCache: true) and
        // converts it to condition info for the wrapper, while the overlay receives the wrapper's
        // callback.
        mMenuOptionsCollection.Add(new MenuItemWrappedAccess(GUIStrings.WirelessInfo, info, ToolControlSystem.Enums.Permissions.None, ToolControlSystem.Enums.ConditionLocations.DeviceInfoMenuVM_WirelessInfoLaunch,
            (cb) => new WirelessInfoKeylessEntryVM(mDeviceInfo, cb).Launch(), () => NetworkHelper.GetWirelessConfigOutput(updateCache: true).StringBuilderToConditionInfo()));
    }
}
