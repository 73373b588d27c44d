/*
 * Menu entry that supplies a display name, a short name and a select command to an
 * IMenuButtonProvider consumer. When elevation is required the name gets a shield prefix, and the
 * short name falls back to the display name. The three constructors differ only in how the select
 * command is built.
 */
using System;
using System.Windows.Input;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    public class MainMenuItem : IMenuButtonProvider
    {
        public MainMenuItem(string name, Action startAction, ConditionLocations location, IDisplayManagerBase info,
            bool runOnUiThread = false, bool requiresElevation = false, string shortDisplayName = null)
        {
            DisplayName = requiresElevation ? "🛡" + name : name;
            // The fallback copies DisplayName, so it includes the shield prefix when elevation is
            // required.
            ShortDisplayName = shortDisplayName ?? DisplayName;
            // runOnUiThread chooses between the UI-thread handler and the background handler.
            SelectCommand = info.CommandFactory.Create(x => startAction(), location, runOnUiThread ? HandlerType.DisplayOverlay_UiThread : HandlerType.DisplayOverlay_Background);
        }

        public MainMenuItem(string name, Permissions requiredPermission, IDeviceInfoBase infoBase, Action startAction, ConditionLocations location,
            bool enableIfUserLoggedOut = false, bool requiresElevation = false, string shortDisplayName = null)
        {
            DisplayName = requiresElevation ? "🛡" + name : name;
            ShortDisplayName = shortDisplayName ?? DisplayName;
            // The condition is evaluated from IsEmployeeLoggedIn. It is enabled when logged out
            // with enableIfUserLoggedOut set, or when the employee's permission flag at the
            // requiredPermission index is true. A logged-out user with enableIfUserLoggedOut false
            // is therefore checked against the permission array.
            SelectCommand = infoBase.CommandFactory.Create(x => startAction(), infoBase,
                b => b.IsEmployeeLoggedIn,
                lg => (enableIfUserLoggedOut & !lg) || infoBase.CurrentEmployeePermissionsAtDevice[(int)requiredPermission],
                    location, HandlerType.DisplayOverlay_Background, true);
        }

        public MainMenuItem(string name, ICommand executeCommand, bool requiresElevation = false, string shortDisplayName = null)
        {
            DisplayName = requiresElevation ? "🛡" + name : name;
            ShortDisplayName = shortDisplayName ?? DisplayName;
            SelectCommand = executeCommand;
        }

        public string DisplayName { get; }

        public string ShortDisplayName { get; }

        public ICommand SelectCommand { get; }
    }
}
