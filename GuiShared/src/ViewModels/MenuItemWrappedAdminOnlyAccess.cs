/*
 * Main menu entry that, when picked, launches a MenuOnlyAccessVM. That overlay runs the access
 * action either under the logged-in user's permission or after a badge scan that holds the scan-in
 * permission.
 */
using System;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    public class MenuItemWrappedAdminOnlyAccess : MainMenuItem
    {
        public MenuItemWrappedAdminOnlyAccess(string title, IDeviceInfoBase deviceInfo, Permissions requiredPermissionWhenLoggedIn, Permissions requiredPermissionToScanIn, ConditionLocations location, Action<Action<object>> accessActionWithCallback, string shortDisplayTitle = null)
            : base(title, requiredPermissionWhenLoggedIn, deviceInfo, () => new MenuOnlyAccessVM(title, deviceInfo, requiredPermissionToScanIn, requiredPermissionWhenLoggedIn, cb => accessActionWithCallback.Invoke(cb)).Launch(), location, true, false, shortDisplayTitle)
        {
        }
    }
}
