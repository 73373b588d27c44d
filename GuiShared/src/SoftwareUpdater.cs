#nullable enable
using System;
using System.Diagnostics;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// Launcher for the software update process.  It looks slightly different on Win NT vs RPi, but the actual
    /// heavy lifting of identifying the software update package and whatnot is in Bootstrap.
    ///
    /// The reason for the code separation, other than organization, is that the GUI initiates the software update
    /// process but does not send it to the ToolController because the ToolController may itself be restarted/
    /// reinstalled in the course of a software update.
    ///
    /// You must have the GUI running as Administrator to initiate this!
    /// </summary>
    public static class SoftwareUpdater
    {
        /// <summary>
        /// Only valid software update file types are accepted. Anything else throws
        /// FailedToFindUpdateFile before any file is located.
        /// </summary>
        public static void Launch(FileTypes updateFileType, bool silentUpdate)
        {
            if (!updateFileType.IsValidSoftwareUpdateType())
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FailedToFindUpdateFile, ConditionLocations.BootstrapLaunch, updateFileType.ToString()));
            }

            // No other type in the same category is used as a fallback, so the exact file type
            // requested must be present.
            var bootstrap = new FileTypesLocator(new WcfFileTransferRequest() {  Type = updateFileType }, path: null, attemptUseOtherTypeInSameCategory: false);
            var bootstrapFullPath = System.IO.Path.GetFullPath(bootstrap.FullPath);

            if (updateFileType.IsWindowsInstallerSoftwareUpdateType())
            {
                Process bootstrapLauncher = new Process();
                bootstrapLauncher.StartInfo.FileName = "msiexec"; // Windows Installer
                // log to where MiddleBootstrap is installed
                var logLocation = System.IO.Path.GetFullPath(new FileTypesLocator(FileTypes.Log_MiddleBootstrap, false).FullPath);

                if (!silentUpdate)
                {
                    // /L*V writes a verbose log of the install. Without silentUpdate, the
                    // installer's normal interface is shown.
                    bootstrapLauncher.StartInfo.Arguments = " /i \"" + bootstrapFullPath + "\" /L*V \"" + logLocation + "\"";
                }
                else
                {
                    // A silent update runs with a progress bar only and forces a restart when it
                    // finishes.
                    bootstrapLauncher.StartInfo.Arguments = " /i \"" + bootstrapFullPath + "\" /passive /forcerestart /L*V \"" + logLocation + "\"";
                }

                bootstrapLauncher.Start();
            }
            else
            {
                // stage the update package as pending
                System.IO.File.Copy(bootstrapFullPath, bootstrapFullPath + ".PENDING", overwrite: true);
            }
        }
    }
}
