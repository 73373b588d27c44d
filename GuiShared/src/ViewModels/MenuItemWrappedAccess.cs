using System;
using System.Collections.Generic;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// Menu item that opens an alternate log-in overlay before running the access action, so the
    /// action only runs after the permission check there.
    /// </summary>
    public class MenuItemWrappedAccess : MainMenuItem
    {
        /// <param name="accessActionWithCallback">the first argment in this signature is a callback, the second argument is an object which can be passed into the call back.</param>
        /// <returns>a callback to be called when your access action has complete</returns>
        public MenuItemWrappedAccess(string title, IDeviceInfoBase info, Permissions requiredPermission, ConditionLocations location, Action<Action<object>> accessActionWithCallback, Func<ToolControlSystem.ConditionInfo> precheckCall = null, Action chainedCallback = null, string shortDisplayTitle = null)
            : this(title, info, new List<Permissions> { requiredPermission }, location, accessActionWithCallback, precheckCall, chainedCallback, shortDisplayTitle)
        {
        }

        /// <param name="accessActionWithCallback">the first argment in this signature is a callback, the second argument is an object which can be passed into the call back.</param>
        /// <returns>a callback to be called when your access action has complete</returns>
        public MenuItemWrappedAccess(string title, IDeviceInfoBase info, List<Permissions> requiredPermissions, ConditionLocations location, Action<Action<object>> accessActionWithCallback, Func<ToolControlSystem.ConditionInfo> precheckCall = null, Action chainedCallback = null, string shortDisplayTitle = null)
            : base(title, new Action(() => new AltLogInAccessVM(title, info, requiredPermissions, cb => accessActionWithCallback.Invoke(cb), precheckCall, chainedCallback).Launch()), location,
                   info, shortDisplayName : shortDisplayTitle)
        {
        }
    }
}
