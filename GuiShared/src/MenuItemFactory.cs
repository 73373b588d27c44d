/*
 * Builds a main-menu item that, behind the TOOLCONTROL_EDIT_SETTING permission, opens the branded
 * remote-support address with the platform's default handler.
 */
#nullable enable
using GuiShared.ViewModels;
using System.Runtime.InteropServices;
using System;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace GuiShared
{

    public static class MenuItemFactory
    {
        /// <summary>
        /// Create that kind of menu item everyone uses to allow remote support.
        ///
        /// If titleOverride is not set, defaults to the localized GUI string.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="titleOverride"></param>
        /// <returns></returns>
        public static MainMenuItem CreateAllowRemoteSupportItem(IDeviceInfoBase info, string? titleOverride = null)
        {
            // The resource is read once, when the item is built, and cast with "as", so a missing
            // or non-string resource leaves this null.
            string supportWebsite = info.GetResource("BrandedWebsite_RemoteSupport") as string;

            return new MenuItemWrappedAccess(
                titleOverride ?? GUIStrings.AllowRemoteSupport,
                info,
                Permissions.TOOLCONTROL_EDIT_SETTING,
                ConditionLocations.AllowRemoteSupport,
                (onFinish) =>
                {
                    try
                    {
                        // On Windows, shell execute lets the address open through whatever handler
                        // is registered for it.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(supportWebsite)
                            {
                                UseShellExecute = true
                            });
                        }
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            // On Linux the address is handed to xdg-open as its single argument.
                            System.Diagnostics.Process.Start("xdg-open", supportWebsite);
                        }
                        else
                        {
                            // Any other platform throws, but the finally block below still runs.
                            throw new NotSupportedException("Unsupported OS platform");
                        }
                    }
                    finally
                    {
                        // onFinish gets null in every outcome, including a failed launch, so the
                        // caller's menu flow always completes.
                        onFinish?.Invoke(null);
                    }
                }
            );
        }

    }
}
