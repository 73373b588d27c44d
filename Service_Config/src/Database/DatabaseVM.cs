/*
 * View model for the database settings screen. It exposes six commands: change the stored database
 * password, test the configured connection, create a blank database, copy or save the creation
 * script, and import a legacy database. Each command is disabled while CommandIsRunning is set,
 * and each runs SafeToRunWrapper first. The commands reset CommandIsRunning to false when they
 * finish, either directly or through the callback passed to the overlay they launch. DbStatus
 * carries the latest connection test result to the view and is cleared whenever IsChanged is set.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Input;
using Common;
using Database;
using Database.Validators;
using GuiShared;
using GuiShared.ViewModels;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using LocalizedText = ToolControlSystem.LocalizedText;
using Log = Common.Log;

namespace Service_Config.Database
{
    public class DatabaseVM : AbstractDatabaseVM
    {
		#region declarations

	    /// <summary>
	    /// Latest connection test text for the view; it is written through DbStatus so the change
	    /// notification is raised.
	    /// </summary>
	    private string mDbStatus;
	    private bool mIsChanged;
		#endregion declarations

        #region constructors

        public DatabaseVM(UserControls.IServiceConfigScreenManager mgr) : base(mgr)
        {
	        // All six commands share the same CanExecute rule, so all of them are disabled while
	        // CommandIsRunning is true.
	        ChangePasswordCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.ChangePassword, HandlerType.macro)
	        {
		        CanExecuteDelegate = x => !CommandIsRunning,
		        ExecuteDelegate = x => ChangePasswordExecute()
	        };
	        TestDatabaseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.TestDatabase, HandlerType.macro)
	        {
		        CanExecuteDelegate = x => !CommandIsRunning,
		        ExecuteDelegate = x => TestDatabaseCommandExecute()
	        };
	        CreateBlankDatabaseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.CreateBlankDatabase, HandlerType.macro)
	        {
		        CanExecuteDelegate = x => !CommandIsRunning,
		        ExecuteDelegate = x => CreateBlankDatabaseCommandExecute()
	        };
	        CopyDatabaseCreationScriptCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.CreateDatabaseScript, HandlerType.macro)
	        {
		        CanExecuteDelegate = x => !CommandIsRunning,
		        ExecuteDelegate = x => CopyDatabaseCreationScriptCommandExecute()
	        };
	        SaveDatabaseCreationScriptCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.CreateDatabaseScriptFile, HandlerType.macro)
	        {
		        CanExecuteDelegate = x => !CommandIsRunning,
		        ExecuteDelegate = x => SaveDatabaseCreationScriptCommandExecute()
	        };
	        ImportLegacyDatabaseCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.ImportLegacyDatabase, HandlerType.macro)
	        {
		        CanExecuteDelegate = x => !CommandIsRunning,
		        ExecuteDelegate = x => ImportLegacyDatabaseCommandExecute()
	        };
        }

        #endregion constructors

        #region properties

        #region commands

        public ICommand ChangePasswordCommand { get; private set; }
        public ICommand TestDatabaseCommand { get; private set; }
        public ICommand CreateBlankDatabaseCommand { get; private set; }
        public ICommand CopyDatabaseCreationScriptCommand { get; private set; }
        public ICommand SaveDatabaseCreationScriptCommand { get; private set; }
        public ICommand ImportLegacyDatabaseCommand { get; private set; }
        
        private void ChangePasswordExecute()
        {
			if (!SafeToRunWrapper())
			    return;

			// OnPasswordChanged receives the value entered in the overlay and is where
			// CommandIsRunning gets cleared for this command.
			new PasswordChangeOverlayVM(Manager, LocalizedText.GUIStrings.NewPassword, false, OnPasswordChanged, false).Launch();
        }

        /// <summary>
        /// A non-empty new password is encrypted with KeyManager and stored in the preferences. An
        /// empty one raises a REQUIRED validation error for the dbPassword field. A null one is
        /// only logged and leaves the stored password unchanged.
        /// </summary>
        private void OnPasswordChanged(SecureString result, string userName)
        {
			ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ChangingPassword, Manager, 
                () =>
                {
                    if (result != null)
                    {
                        if (result.Length != 0)
                        {
                            Log.Write("Password changed");
                            Manager.Preferences.DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(SecureStringConverter.SecureStringToString(result));
                        }
                        else
							throw new ToolControlValidationException(ConditionLocations.ChangingPassword, new List<ValidationError>() { new ValidationError(-1, ValidationErrorTypes.REQUIRED, FieldTypes.dbPassword) });
                    }
                    else
                    {
                        Log.Write("Null password");
                    }

                    // Both delegates clear CommandIsRunning; the empty-password throw skips this
                    // first reset.
                    CommandIsRunning = false;
                },
                () =>
                {
                    CommandIsRunning = false;
                });
        }

		/// <summary>
		/// Reports the outcome as a ConditionInfo instead of throwing. It returns Success when the
		/// connection opens, SELECT 1 runs and the minimum tables exist, and DbCreationRequired
		/// when those tables are absent. Any other ToolControlException returns the condition it
		/// carries, and any other exception returns General with the exception message.
		/// </summary>
		public static ConditionInfo TestDbConnection(UserControls.IServiceConfigScreenManager manager, ConditionLocations location)
        {
            try
            {
                Log.Write("Connecting to server: " + manager.Preferences.DatabaseServer + "; db: " + manager.Preferences.DatabaseName + "; user: " + manager.Preferences.DatabaseUser + ";");
				SqlErrorCatcher.SqlToToolControlWrapper(() =>
                    {
                        using (DbConnection dbConnection = DalFactory.GetDbConnection(manager.DbConnectionString))
                        {
                            dbConnection.Open();
                            // SELECT 1 checks that the login can actually run a query, not just
                            // open a connection.
                            using (DbCommand cmd = DalFactory.GetDbCommand("SELECT 1", dbConnection))
                            {
                                cmd.ExecuteScalar();
                            }

                            // A database that is reachable but lacks the minimum tables is
                            // reported as DbCreationRequired rather than as success.
                            if (!DbUpdater.MinimumDbTablesExist(dbConnection))
                                throw new ToolControlException(new ConditionInfo(ConditionCodes.DbCreationRequired, location));
                        }
                    }, location);

				return new ConditionInfo(ConditionCodes.Success, location, null);
            }
            catch (ToolControlException e)
            {
	            return e.Condition;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, e.Message);
	            return new ConditionInfo(ConditionCodes.General, location, e.Message);
            }
        }

        private void TestDatabaseCommandExecute()
        {
			if (!SafeToRunWrapper())
				return;

	        // The saved database fields are validated first. If there are any errors, no
	        // connection is attempted and the messages are shown one per line in an overlay.
	        List<ValidationError> valErrs = ServicePreferencesValidator.DbInfoValidate(Manager.Preferences);
	        if (valErrs.Count > 0)
	        {
                string displayStr = String.Join("\n", valErrs.Select((e) => e.ToDisplayString()));
		        Log.Write(displayStr);
                new MessageOverlayVM(displayStr, Manager).Launch();
	        }
	        else
	        {
		        // The checking text is set first and then replaced by the short display of the
		        // test result.
		        DbStatus = LocalizedText.GUIStrings.CheckingForDatabase;
				DbStatus = TestDbConnection(Manager, ConditionLocations.TestingDatabase).ShortDisplay;
                Log.Write(DbStatus);
            }

            CommandIsRunning = false;
        }

        private void CreateBlankDatabaseCommandExecute()
        {
			if (!SafeToRunWrapper())
				return;

			new DatabaseCreateOverlayVM(Manager, () => CommandIsRunning = false).Launch();
        }

		private void CopyDatabaseCreationScriptCommandExecute()
        {
			if (!SafeToRunWrapper())
                return;

            try
            {
                // The script is built before the clipboard is touched, so a generation failure
                // skips both the clipboard and the success overlay; finally still clears
                // CommandIsRunning.
                String sqlScript = DatabaseCreationScripting.GetDatabaseCreationScript(Manager.Preferences);
				// WPF clipboard access must run on an STA thread, which is why this call is
				// marshalled to the UI thread.
				ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(
                    () =>
                    {
                        Clipboard.SetText(sqlScript);
                    });
				
                new MessageOverlayVM(LocalizedText.GUIStrings.Success, Manager).Launch();
            }
            finally
            {
                CommandIsRunning = false;
            }
        }

		private void SaveDatabaseCreationScriptCommandExecute()
        {
			if (!SafeToRunWrapper())
                return;

            try
            {
                string sqlScript = DatabaseCreationScripting.GetDatabaseCreationScript(Manager.Preferences);

				ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
					{
					    var dlg = new Microsoft.Win32.SaveFileDialog()
						    {
							    FileName = "ToolControlSystemDbCreation.sql",
							    Filter = "SQL Files (*.sql)|*.sql"
						    };

					    // A cancelled dialog becomes a USER_CANCELED exception, which skips the
					    // file write and the success overlay below.
					    if (!dlg.ShowDialog().GetValueOrDefault())
						    throw new ToolControlException(new ConditionInfo(ConditionCodes.USER_CANCELED, ConditionLocations.CreateDatabaseScriptFile));

					    // With append set to false, an existing file at the chosen path is
					    // overwritten.
					    using (var writer = new StreamWriter(dlg.FileName, false))
					    {
						    writer.Write(sqlScript);
						    writer.Close();
					    }
				    });

                new MessageOverlayVM(LocalizedText.GUIStrings.Success, Manager).Launch();
            }
            // handle the case of save dialog cancelling as basically a success case since no overlay
            catch (ToolControlException e)
            {
				// Only the cancel condition is swallowed and logged. Any other
				// ToolControlException propagates after finally clears the flag.
				if (e.Condition.Condition == ConditionCodes.USER_CANCELED)
                    Log.Write(e.Message);
                else
                    throw;
            }
            finally
            {
                CommandIsRunning = false;
            }
        }

        private void ImportLegacyDatabaseCommandExecute()
        {
			if (!SafeToRunWrapper())
                return;

            // LegacyImporter gets the flag-clearing callback, the same way the create overlay
            // does.
            new LegacyImport.LegacyImporter(Manager, () => CommandIsRunning = false).Launch();
        }

        #endregion

        public string DbStatus
        {
            get { return mDbStatus; }
            set
            {
                mDbStatus = value;
                // Raises the property change notification so the bound status text refreshes.
                OnPropertyChanged("DbStatus");
            }
        }

		public override bool IsChanged
		{
			get
			{
			    return mIsChanged;
			}
			set
			{
                // Setting IsChanged to any value, even the current one, clears DbStatus so an old
                // test result is not left beside edited settings; the IsChanged notification fires
                // only on a real change.
                DbStatus = String.Empty;
				if (mIsChanged != value)
				{
					mIsChanged = value;
					OnPropertyChanged("IsChanged");
				}
			}
		}

        #endregion properties
    }
}
