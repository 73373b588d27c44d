/*
 * Offers the user two ways out when the device database is reported corrupt: restore from the
 * service backup, or leave for the device recovery screen. Restoring moves the corrupt database
 * file aside, or deletes it, then sets the persisted device recovery flag. Only after that does it
 * publish a window reinitialize request, so the flag is already on disk when the request goes out.
 * Leaving logs, flushes the log and publishes a shutdown request aimed at the display manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using ToolControlSystem.EventLog.Events;

namespace GuiShared.Device
{
    public class CorruptDbRecovery
    {
        readonly IDeviceInfoBase mDeviceInfo;

        public CorruptDbRecovery(IDeviceInfoBase deviceInfo)
        {
            mDeviceInfo = deviceInfo;
        }

        public void PromptUserForOptions(ConditionInfo initError)
        {
            // The restore label tells the user that admin credentials are required. Each button's
            // action runs the matching private method.
            var options = new List<ScreenObjectSelectorDisplay>
            {
                new ScreenObjectSelectorDisplay(GUIStrings.RestoreFromServiceBackup + " (" + GUIStrings.AdminCredentialsRequired + ")",
                    () => RestoreDbFromServiceBackup(), mDeviceInfo),

                new ScreenObjectSelectorDisplay(GUIStrings.DeviceRecoveryScreen, () => ExitToDeviceRecoveryScreen(), mDeviceInfo),
            };

            // The dialog text joins the failing condition's short display, the corruption notice
            // and a selection prompt, each on its own line.
            var screen = new DialogMultiButtonVM(mDeviceInfo, GUIStrings.Error + ": " + initError.ShortDisplay + "\n" +
                GUIStrings.DeviceDatabaseCorrupted + "\n" + GUIStrings.SelectOptionPrompt, options, false, null, 0);
            screen.Launch();
        }

        private void ExitToDeviceRecoveryScreen()
        {
            Log.Write(Log.Type.INFO, "Closing application");
            // The log is flushed before shutdown is requested so the closing message reaches the
            // log before the application exits.
            Log.Flush();

            mDeviceInfo.EventManager.GetEvent<Events.ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.ToDisplayManager, "Corrupt Db Recovery"));
        }

        private void RestoreDbFromServiceBackup()
        {
            Log.Write("User input");
            // The file is moved aside first and the flag set second, both before reinitialization
            // is requested.
            RenameCorruptDbFile();
            MarkDeviceRecoveryAsActive();
            mDeviceInfo.EventManager.GetEvent<Events.WindowReinitializeRequestEvent>().Publish(new Events.ReinitCustomInfo());
        }

        private void RenameCorruptDbFile()
        {
            var req = new WcfFileTransferRequest
            {
                Type = FileTypes.Database,
                FileName = "Device",    //Must match the name of the database to be restored from the service backup
            };
            // Locates the device database by type and name to get both its full path and its
            // directory.
            var file = new FileTypesLocator(req, null, false);
            if (File.Exists(file.FullPath))
            {
                // The backup name is the database file name followed by the UTC time as
                // yyyyMMdd_HHmmss and .BAK. The time has second resolution, so two renames within
                // the same second produce the same target.
                var name = file.FileName + string.Format("{0:yyyyMMdd_HHmmss}.BAK", DateTime.UtcNow);
                Log.Write(Log.Type.ERROR, "Renaming corrupted db file: " + name);
                var renameFilePath = Path.Combine(file.Directory, name);

                //There's a strange case that we need to account that the rename may already exist but the device recovery wasn't reset.
                //No choice here and just delete the target
                if (File.Exists(renameFilePath))
                {
                    Log.Write(Log.Type.ERROR, "Target rename file already exists, skipping backup: " + renameFilePath);
                    // In this branch no copy of the corrupt file is kept.
                    File.Delete(file.FullPath);
                }
                else
                {
                    Log.Write("Renaming corrupted db file to " + renameFilePath);
                    File.Move(file.FullPath, renameFilePath);
                }
            }
            else
            {
                Log.Write("No db file exists to backup, skipping...");
            }
        }

        private void MarkDeviceRecoveryAsActive()
        {
            var recoveryInfo = DeviceRecoveryInfo.GetFromFile();
            // A missing recovery info file is logged but not fatal: a default instance is used so
            // the active flag can still be written.
            if (recoveryInfo == null)
            {
                Log.Write(Log.Type.ERROR, "Expected device recovery info file to exist, making default");
                recoveryInfo = new DeviceRecoveryInfo();
            }
            recoveryInfo.DeviceRecoveryIsActive = true;
            recoveryInfo.WriteToFile();
        }
    }
}
