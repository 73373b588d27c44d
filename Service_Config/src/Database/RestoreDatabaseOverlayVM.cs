/*
 * Restores the tool control database from a .bak file chosen by the user. After confirmation,
 * PostUserConfirmProcess shows an open-file dialog on the UI thread and stores the chosen path in
 * mBackupFileName. It continues into the inherited flow only when the dialog returns true.
 * ExecuteDatabaseProcess then connects to master, refuses to overwrite a database that already
 * exists, and runs RESTORE DATABASE from the stored file.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security;
using Common;
using Database;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using LocalizedText = ToolControlSystem.LocalizedText;
using Log = Common.Log;

namespace Service_Config.Database
{
	public class RestoreDatabaseOverlayVM : AbstractPerformSqlTaskOverlayVM
	{
		/// <summary>
		/// Path picked in the dialog, set in PromptForBackupLocation before the base process
		/// continues; a null value becomes an empty parameter value.
		/// </summary>
		private string mBackupFileName;

		#region overrides
		protected override string UserConfirmQuestion
		{
			get
			{
				return LocalizedText.GUIStrings.RestoreDbAreYouSure;
			}
		}

		protected override ConditionLocations ConditionLocation
		{
			get
			{
				return ConditionLocations.PerRestoreDb;
			}
		}

		public RestoreDatabaseOverlayVM(UserControls.IServiceConfigScreenManager manager, Action callback) : base(manager, callback)
		{
		}

		private static string QuoteIdentifier(string name)
		{
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		protected override void PostUserConfirmProcess()
		{
			// get backup file
			bool? result = PromptForBackupLocation();
			// A null or false result means the user cancelled; the dialog lambda has then already
			// called EndProcess.
			if (result.HasValue && result.GetValueOrDefault())
			{
				base.PostUserConfirmProcess();
			}
		}

        private bool? PromptForBackupLocation()
        {
            AddStatusMessage(LocalizedText.GUIStrings.RestoreDatabase + ": " + LocalizedText.GUIStrings.PromptingForBackupLocation);

			// The dialog starts in this SQL Server Express backup folder if it exists; otherwise
			// an empty InitialDirectory leaves the starting folder to the dialog.
			const string SQL_SERVER_EXPRESS_DEFAULT_BACKUP_LOCATION = @"C:\Program Files\Microsoft SQL Server\MSSQL15.SQLEXPRESS\MSSQL\Backup";
            string defaultPath = SQL_SERVER_EXPRESS_DEFAULT_BACKUP_LOCATION;
			if (!Directory.Exists(defaultPath))
            {
                defaultPath = string.Empty;
            }

            // Captured by the UI-thread lambda and read back after the lambda returns.
            bool? dialogResult = false;

			ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
				{
					// Suggests DatabaseName plus .bak as the file name, for example ToolDb.bak for
					// a database named ToolDb.
					var openDialog = new Microsoft.Win32.OpenFileDialog()
					{
						FileName = mManager.Preferences.DatabaseName + ".bak",
						Filter = "SQL Backup Files (*.bak)|*.bak",
						DefaultExt = ".bak",
						InitialDirectory = defaultPath
					};

					dialogResult = openDialog.ShowDialog();
					if (!dialogResult.GetValueOrDefault())
					{
						EndProcess(LocalizedText.GUIStrings.PromptingForBackupLocation + ": " + LocalizedText.GUIStrings.Cancelled, false);
                        // This return only leaves the lambda; the caller stops because
                        // dialogResult is not true.
                        return;
					}
                
					mBackupFileName = openDialog.FileName;
					AddStatusMessage(LocalizedText.GUIStrings.DatabaseBackupLocationSetTo + ": " + mBackupFileName);
					Log.Write("Database backup restore location set to: " + mBackupFileName);
				});
		       
		    return dialogResult;
	    }

	    protected override void ExecuteDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity)
	    {
		    Log.Write(Log.Type.OPERATION, "Attempting to restore database");
		    AddStatusMessage(LocalizedText.GUIStrings.RestoreDatabase + ": " + LocalizedText.GUIStrings.RestoringDatabase);

			// Make sure db doesn't already exists
			DbConnectionStringBuilder masterDbString = GetDbMasterString(userName, password, useIntegratedSecurity);
		    using (DbConnection dbConnectionMaster = DalFactory.GetDbConnection(masterDbString))
		    {
			    dbConnectionMaster.Open();
                // A restore only targets a name that is free; an existing database is left
                // untouched and the process ends.
                if (DoesDatabaseExist(mManager.Preferences.DatabaseName, dbConnectionMaster))
                {
                    EndProcess(LocalizedText.GUIStrings.DatabaseAlreadyExists, false);
                    return;
                }

                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                {
                    using (DbCommand cmd = dbConnectionMaster.CreateCommand())
					{
                        // RESTORE runs from master. The database name is bracket-quoted because it
                        // is an identifier, while the file path is passed as the @backupFile
                        // parameter.
                        cmd.CommandText = "USE [master]; RESTORE DATABASE " + QuoteIdentifier(mManager.Preferences.DatabaseName) +
                                          " FROM DISK = @backupFile";
                        DbParameter backupFileParameter = cmd.CreateParameter();
                        backupFileParameter.ParameterName = "@backupFile";
                        backupFileParameter.Value = mBackupFileName ?? string.Empty;
                        cmd.Parameters.Add(backupFileParameter);
                        cmd.ExecuteNonQuery();
                    }
                }, ConditionLocation);
            }

            EndProcess(LocalizedText.GUIStrings.Finished, true);
        }
	    #endregion overrides

	}
}
