/*
 * Runs a confirm-then-execute workflow for administrative SQL Server tasks, shown in an overlay
 * with status updates. Activate validates the service preferences. PromptUserToConfirm then checks
 * the database settings and asks a yes/no question. On yes, the virtual PostUserConfirmProcess
 * asks whether to log in with a SQL Server login or Windows authentication, and collects a name
 * and password for the former. The chosen credentials go to a thread-pool worker that calls the
 * subclass's ExecuteDatabaseProcess inside error wrappers, and shared helpers build connection
 * strings and check or create logins, databases and database users.
 */
using Common;
using Database;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security;
using System.Threading;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;
using ToolControlGUI;
using ToolControlGUI.Shared;
using GuiShared;
using GuiShared.ViewModels;
using Service_Config.UserControls;
using ToolControlSystem.Enums;
using System.Collections.Generic;
using Database.Validators;

namespace Service_Config.Database
{
    /// <summary>
    /// Subclasses supply the question, the error location and the work, while the prompt chain is
    /// fixed here; PostUserConfirmProcess is the one virtual step inside that chain.
    /// </summary>
    public abstract class AbstractPerformSqlTaskOverlayVM : AbstractBackgroundWithUpdatesOverlayVM
    {
        /// <summary>
        /// Used by the top-level error handlers in Activate, OnUserConfirm and
        /// ExecuteDatabaseProcessWrapped; the helper queries below report their own fixed locations
        /// instead.
        /// </summary>
        protected abstract ConditionLocations ConditionLocation { get; }

        protected abstract string UserConfirmQuestion { get; }

        /// <summary>
        /// Called on a thread-pool thread, not the UI thread. When useIntegratedSecurity is true,
        /// userName is empty and password is null. The wrapper that calls it is given
        /// EndProcess(GUIStrings.Error, false) as its failure action, and the shown implementations
        /// call EndProcess themselves on success.
        /// </summary>
        protected abstract void ExecuteDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity);

        /// <summary>
        /// Bundles the three arguments into one object because ThreadPool.QueueUserWorkItem passes
        /// only a single state value to the worker.
        /// </summary>
        private class CreateDbStartInfo
        {
            public string UserName;
            public SecureString Password;
            public bool UseIntegratedSecurity;

            public CreateDbStartInfo(string userName, SecureString password, bool useIntegratedSecurity)
            {
                UserName = userName;
                Password = password;
                UseIntegratedSecurity = useIntegratedSecurity;
            }
        }

        protected AbstractPerformSqlTaskOverlayVM(IServiceConfigScreenManager manager, Action mCallback)
            : base(manager)
        {
            Callback = mCallback;
            // ProcessActive is set at construction, before Activate runs.
            ProcessActive = true;
        }

        /// <summary>
        /// Invoked from OnFinished; when it is null, nothing is called.
        /// </summary>
        protected Action Callback { get; private set; }

        public override void Activate()
        {
            List<ValidationError> errors = ServicePreferencesValidator.Validate(mManager.Preferences);
            if (errors.Count > 0)
            {
                // With invalid preferences the overlay is finished first, which also fires
                // Callback, and the validation errors are then raised for display, so the
                // confirmation prompt never appears.
                OnFinished();
                ExceptionHelper.ExceptionDisplayHandler(ConditionLocation, mManager, () => { throw new ToolControlValidationException(ConditionLocation, errors); });
            }
            else
            {
                PromptUserToConfirm();
            }
        }

        #region Events Handlers

        protected override void OnFinished()
        {
            base.OnFinished();
            // Runs after the base finish handling, and only if a callback was given.
            Callback?.Invoke();
        }

        #endregion Events Handlers

        protected void PromptUserToConfirm()
        {
            // A second check using DbInfoValidate rather than Validate; its failures end the
            // process with a message instead of raising an exception.
            List<ValidationError> e = ServicePreferencesValidator.DbInfoValidate(mManager.Preferences);
            if (e.Count > 0)
            {
                // The errors are joined one per line, e.g. two errors "A" and "B" give the message
                // "A\nB".
                EndProcess(string.Join("\n", e), false);
                return;
            }
            // OnUserConfirm receives the user's yes/no answer.
            new DialogOverlayVM(UserConfirmQuestion, mManager, OnUserConfirm).Launch();
        }

        private void OnUserConfirm(bool confirmed)
        {
            Log.Write(string.Format("User response: {0}", confirmed));
            // On yes, PostUserConfirmProcess runs inside the SqlErrorCatcher wrapper, which is
            // itself inside the display handler whose failure action ends the process with
            // GUIStrings.Error; on no, the process ends as cancelled.
            if (confirmed) { ExceptionHelper.ExceptionDisplayHandler(ConditionLocation, mManager, () => { SqlErrorCatcher.SqlToToolControlWrapper(() => { PostUserConfirmProcess(); }, ConditionLocation); }, () => { EndProcess(GUIStrings.Error, false); }); }
            else { EndProcess(GUIStrings.Cancelled, false); }
        }

        /// <summary>
        /// Extension point for steps after confirmation: overrides that call base continue to the
        /// login-type prompt, and those that do not stop the chain here.
        /// </summary>
        protected virtual void PostUserConfirmProcess()
        {
            PromptForSelectLoginType();
        }

        private void PromptForSelectLoginType()
        {
            new DialogOverlayVM(GUIStrings.DbAdminAccountLoginType, mManager, OnPromptForSelectLoginType, GUIStrings.SqlServerLogin, GUIStrings.WindowsAuthentication).Launch();
        }

        /// <summary>
        /// The dialog's bool answer is treated as "use SQL Server login".
        /// </summary>
        private void OnPromptForSelectLoginType(bool useSqlLogin)
        {
            Log.Write(string.Format("User response: useSqlLogin = {0}", useSqlLogin));
            // A SQL login needs credentials first; Windows authentication skips that prompt and
            // queues the work at once, with an empty name, a null password and integrated security
            // on.
            if (useSqlLogin) { PromptUserForDbCredentials(); }
            else { ThreadPool.QueueUserWorkItem(ExecuteDatabaseProcessWrapped, new CreateDbStartInfo(string.Empty, null, true)); }
        }

        private void PromptUserForDbCredentials()
        {
            new PasswordChangeOverlayVM(mManager, GUIStrings.SqlServerAdminCredentialsPrompt, true, OnCredentialsEntered).Launch();
        }

        private void OnCredentialsEntered(SecureString password, string userName)
        {
            // A null password is treated as cancelling the credentials overlay; otherwise the work
            // is queued with integrated security off.
            if (password == null) { EndProcess(GUIStrings.Cancelled, false); }
            else { ThreadPool.QueueUserWorkItem(ExecuteDatabaseProcessWrapped, new CreateDbStartInfo(userName, password, false)); }
        }

        private void ExecuteDatabaseProcessWrapped(object state)
        {
            CreateDbStartInfo connectionInfo = (CreateDbStartInfo)state;
            // Worker-thread entry, with the same double wrapping as OnUserConfirm, so a failure in
            // ExecuteDatabaseProcess ends the process with GUIStrings.Error through the handler's
            // failure action.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocation, mManager, () => { SqlErrorCatcher.SqlToToolControlWrapper(() => { ExecuteDatabaseProcess(connectionInfo.UserName, connectionInfo.Password, connectionInfo.UseIntegratedSecurity); }, ConditionLocation); }, () => { EndProcess(GUIStrings.Error, false); });
        }

        /// <summary>
        /// Builds a connection string for the configured database on the configured server. With
        /// integrated security no name or password is added; otherwise the SecureString is
        /// converted to a plain string for the builder.
        /// </summary>
        protected DbConnectionStringBuilder GetDbToolControlString(string userName, SecureString password, bool useIntegratedSecurity)
        {
            if (useIntegratedSecurity)
                return DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, mManager.Preferences.DatabaseName);

            return DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, mManager.Preferences.DatabaseName, userName, SecureStringConverter.SecureStringToString(password));
        }

        /// <summary>
        /// Same as GetDbToolControlString, but it targets the master database, which the login
        /// check, the database check and the backup command run against.
        /// </summary>
        protected DbConnectionStringBuilder GetDbMasterString(string userName, SecureString password, bool useIntegratedSecurity)
        {
            if (useIntegratedSecurity)
                return DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, "master");

            return DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, "master", userName, SecureStringConverter.SecureStringToString(password));
        }

        /// <summary>
        /// Creates the service's own login, named by Preferences.DatabaseUser and using the
        /// decrypted stored password, over an admin connection to master; the admin credentials
        /// only open that connection. If the preferences use Windows authentication, it posts a
        /// notice and returns without error, so callers carry on.
        /// </summary>
        protected void CreateDbLogin(DbConnection dbConnectionMaster)
        {
            AddStatusMessage(GUIStrings.CheckingForLogin);
            if (mManager.Preferences.DatabaseUseWindowsAuthentication)
            {
                AddStatusMessage("********************");
                AddStatusMessage("Automatic creation of SQL user is not currently supported when using integrated security.\nPlease contact technical support if you require assistance.");
                AddStatusMessage("********************");
                return;
            }
            // An existing login is left as it is, so running this again does not try to create it
            // a second time.
            if (DoesLoginExist(mManager.Preferences.DatabaseUser, dbConnectionMaster)) { AddStatusMessage(GUIStrings.DatabaseLoginAlreadyExists); }
            else
            {
                AddStatusMessage(GUIStrings.CreatingDatabaseLogin);
                CreateLogin(mManager.Preferences.DatabaseUser, ToolControlService.ServiceKeyManager.DecryptKey(mManager.Preferences.DatabasePassword_V9_0_6_X), dbConnectionMaster);
            }
        }

        private void CreateLogin(string safeLoginName, string credential, DbConnection dbConnectionMaster)
        {
            // The SQL text comes from DatabaseCreationScripting, built from the name and
            // credential, and failures are reported under DbAdminConnect_CreateLogin_FAULT.
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                                      {
                                                          using (DbCommand command = dbConnectionMaster.CreateCommand())
                                                          {
                                                              command.CommandText = DatabaseCreationScripting.GetLoginCreationScript(safeLoginName, credential);

                                                              command.ExecuteNonQuery();
                                                          }
                                                      }, ConditionLocations.DbAdminConnect_CreateLogin_FAULT);
        }

        private bool DoesLoginExist(string loginName, DbConnection dbConnectionMaster)
        {
            bool exists = true;
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
            {
                using (DbCommand command = dbConnectionMaster.CreateCommand())
                {
                    command.CommandText = "SELECT SUSER_ID(@loginName)";
                    command.Parameters.Add(DalFactory.GetDbParameter("@loginName", System.Data.SqlDbType.NVarChar, loginName));

                    // SUSER_ID returns NULL for an unknown login, which ExecuteScalar yields as
                    // DBNull.Value, so any non-null ID means the login exists. The name is passed
                    // as an NVarChar parameter rather than written into the SQL, and exists keeps
                    // its starting value of true if this line is never reached.
                    exists = command.ExecuteScalar() != DBNull.Value;
                }
            }, ConditionLocations.DbAdminConnect_LoginExist_FAIL);

            return exists;
        }

        protected bool DoesDatabaseExist(string databaseName, DbConnection dbConnectionMaster)
        {
            bool exists = true;
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
            {
                using (DbCommand command = dbConnectionMaster.CreateCommand())
                {
                    command.CommandText = "SELECT db_id(@dbName)";
                    command.Parameters.Add(DalFactory.GetDbParameter("@dbName", System.Data.SqlDbType.NVarChar, databaseName));

                    // db_id works the same way: it gives NULL, seen as DBNull.Value, when no
                    // database of that name exists.
                    exists = command.ExecuteScalar() != DBNull.Value;
                }
            }, ConditionLocations.DbAdminConnect_DatabaseExist_FAIL);

            return exists;
        }

        /// <summary>
        /// Maps a login into the database behind dbConnection and grants it roles, in two stages
        /// with separate fault locations, creating the user before granting anything to it. Under
        /// Windows authentication it only posts a notice and returns, like CreateDbLogin.
        /// </summary>
        protected void CreateDbUserAndGrantRequiredRoles(string safeUserName, DbConnection dbConnection)
        {
            if (mManager.Preferences.DatabaseUseWindowsAuthentication)
            {
                AddStatusMessage("********************");
                AddStatusMessage("Automatic mapping of user to database is not currently supported when using integrated security.\nPlease contact technical support if you require assistance.");
                AddStatusMessage("********************");
                return;
            }
            AddStatusMessage(GUIStrings.CreatingDatabaseUser);
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
                                                    {
                                                        using (DbCommand command = dbConnection.CreateCommand())
                                                        {
                                                            command.CommandText = DatabaseCreationScripting.GetDbUserCreationScript(safeUserName);

                                                            command.ExecuteNonQuery();
                                                        }
                                                    }, ConditionLocations.DbAdminConnect_CreateUserFAULT);

            AddStatusMessage(GUIStrings.GrantingDatabaseUserPrivileges);
            SqlErrorCatcher.SqlToToolControlWrapper(() =>
            {
                // Each script query gets its own command; an exception in one query leaves the
                // loop, so the later grants do not run.
                foreach (string query in DatabaseCreationScripting.GetGrantRequiredRolesToDbUserScript(safeUserName))
                {
                    using (DbCommand command = dbConnection.CreateCommand())
                    {
                        command.CommandText = query;
                        command.ExecuteNonQuery();
                    }
                }
            }, ConditionLocations.CreateDbUserFAULT);
        }
    }
}
