/*
 * Backs up the configured database to a .bak file the user chooses. It extends the shared
 * confirm-then-execute chain by asking for the save location right after confirmation and before
 * the login-type prompt, and it stops there if the dialog is cancelled. The chosen path is stored
 * in a field and read later by ExecuteDatabaseProcess on a worker thread, which runs BACKUP
 * DATABASE over a connection to master.
 */
using Common;
using Database;
using GuiShared;
using Service_Config.UserControls;
using System;
using System.Data.Common;
using System.IO;
using System.Security;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Service_Config.Database
{
    public class BackupDatabaseOverlayVM : AbstractPerformSqlTaskOverlayVM
    {
        protected override string UserConfirmQuestion => GUIStrings.BackupDbAreYouSure;
        protected override ConditionLocations ConditionLocation => ConditionLocations.PromptForBackupLocationFAULT;

        private string mBackupFileName;

        public BackupDatabaseOverlayVM(IServiceConfigScreenManager manager, Action callback) : base(manager, callback)
        {
        }

        protected override void PostUserConfirmProcess()
        {
            bool? dialogResult = PromptForBackupLocation();
            // Only a true result continues to the login-type prompt; on cancel,
            // PromptForBackupLocation has already ended the process.
            if (dialogResult != null && dialogResult == true)
                base.PostUserConfirmProcess();
        }

        private bool? PromptForBackupLocation()
        {
            AddStatusMessage(GUIStrings.BackupDatabase + ": " + GUIStrings.PromptingForBackupLocation);
            string defaultPath = @"C:\Program Files\Microsoft SQL Server\MSSQL15.SQLEXPRESS\MSSQL\Backup";

            // When the folder is missing the path becomes empty, leaving the dialog to pick its
            // own starting folder.
            if (!Directory.Exists(defaultPath))
                defaultPath = string.Empty;

            bool? dialogResult = false;
            // The dialog runs on the UI thread and passes its results back through the captured
            // dialogResult local and the mBackupFileName field. The suggested name comes from the
            // database, e.g. "Tools" gives "Tools.bak".
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = mManager.Preferences.DatabaseName + ".bak",
                    Filter = "SQL Backup Files (*.bak)|*.bak",
                    DefaultExt = ".bak",
                    InitialDirectory = defaultPath
                };
                dialogResult = sfd.ShowDialog();

                if (dialogResult != true)
                {
                    EndProcess(GUIStrings.PromptingForBackupLocation + ": " + GUIStrings.Cancelled, false);
                    return;
                }

                mBackupFileName = sfd.FileName;
                AddStatusMessage(GUIStrings.DatabaseBackupLocationSetTo + ": " + mBackupFileName);
                Log.Write("Database backup save location set to: " + mBackupFileName);
            });
            return dialogResult;
        }

        protected override void ExecuteDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity)
        {
            Log.Write(Log.Type.INFO, "Attempting to backup database");
            AddStatusMessage(GUIStrings.BackupDatabase + ": " + GUIStrings.BackingUpDatabase);
            DbConnectionStringBuilder dbMasterConnectionString = GetDbMasterString(userName, password, useIntegratedSecurity);
            using (DbConnection dbConnectionMaster = DalFactory.GetDbConnection(dbMasterConnectionString))
            {
                dbConnectionMaster.Open();
                SqlErrorCatcher.SqlToToolControlWrapper(() => 
                {
                    using (DbCommand command = dbConnectionMaster.CreateCommand())
                    {
                        // Identifiers cannot be SQL parameters, so the name is bracket-quoted with
                        // any ] doubled, e.g. a]b becomes [a]]b]; the file path is passed as a
                        // parameter instead. WITH INIT overwrites any backup sets already in the
                        // target file.
                        string safeDbName = (mManager.Preferences.DatabaseName ?? string.Empty).Replace("]", "]]");
                        command.CommandText = "USE [" + safeDbName + "]; BACKUP DATABASE [" + safeDbName + "] TO DISK = @backupFile WITH INIT";
                        command.Parameters.Add(DalFactory.GetDbParameter("@backupFile", System.Data.SqlDbType.NVarChar, mBackupFileName));
                        command.ExecuteNonQuery();
                    }
                }, ConditionLocations.DbBackup_Backup_FAULT);
            }

            // Reached only if no exception left the using block.
            EndProcess(GUIStrings.Finished, true);
        }
    }
}
