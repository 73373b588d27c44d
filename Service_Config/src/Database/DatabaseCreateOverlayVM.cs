/*
 * Creates a blank SQL Server database for the tool control system as an overlay task.
 * ExecuteDatabaseProcess first connects to master to check that the configured name is free. It
 * then creates the login and the database, and reconnects to the new database to add the
 * configured user, its roles and the tables. Server, database and user names come from
 * mManager.Preferences, and progress is reported through the inherited AddStatusMessage. A normal
 * finish goes through EndProcess. If anything throws after the database exists, the database is
 * dropped again before the exception is rethrown.
 */
using System;
using System.Data.Common;
using System.Security;
using Common;
using Database;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace Service_Config.Database
{
	public class DatabaseCreateOverlayVM : AbstractPerformSqlTaskOverlayVM
    {
	    #region overrides

	    protected override string UserConfirmQuestion
	    {
		    get { return LocalizedText.GUIStrings.CreateBlankDbAreYouSure; }
	    }
        
	    protected override ConditionLocations ConditionLocation
	    {
		    get { return ConditionLocations.PerCreatingDb; }
	    }

        public DatabaseCreateOverlayVM(UserControls.IServiceConfigScreenManager manager, Action callback) : base(manager, callback)
        {
        }

	    /// <summary>
	    /// Runs the generated creation script for safeDatabaseName on a connection that must
	    /// already be open against master. SQL errors are converted by SqlErrorCatcher and tagged
	    /// DalDbCreation, so a failure names this step.
	    /// </summary>
	    private void CreateDatabase(string safeDatabaseName, DbConnection dbConnectionMaster)
	    {
		    SqlErrorCatcher.SqlToToolControlWrapper(() =>
			    {
				    using (DbCommand cmd = dbConnectionMaster.CreateCommand())
				    {
					    cmd.CommandText = DatabaseCreationScripting.GetDatabaseCreationScript(safeDatabaseName);
					    cmd.ExecuteNonQuery();
				    }
			    }, ConditionLocations.DalDbCreation);
        }

        /// <summary>
        /// Builds the full table set on an open connection to the new database and then fills in
        /// default data. Failures are tagged DalDbTableCreation, which keeps them apart from the
        /// database creation step.
        /// </summary>
        private void CreateDatabaseTables(DbConnection dbConnection)
	    {
		    SqlErrorCatcher.SqlToToolControlWrapper(() =>
			    {
				    var db = new TableCreation(dbConnection, TableCreation.DatabaseTargets.ToolControlSystem);
				    db.CreateDatabaseTablesFromScratch();
                    db.DefaultTableInitialization(true);
			    }, ConditionLocations.DalDbTableCreation);
        }

	    protected override void ExecuteDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity)
	    {
		    // Selects SQL Server as the engine before any DalFactory call below builds connection
		    // strings or connections.
		    DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLServer;

	        if (useIntegratedSecurity)
		    {
                AddStatusMessage(LocalizedText.GUIStrings.CreatingBlankDatabase + ": " + LocalizedText.GUIStrings.WindowsAuthentication);
            }
		    else
		    {
                AddStatusMessage(LocalizedText.GUIStrings.CreatingBlankDatabase + ": " + LocalizedText.GUIStrings.SqlServerLogin + " " + userName);
		    }

		    AddStatusMessage(LocalizedText.GUIStrings.CheckingForDatabase);

		    // This master connection string is kept for the whole method because DeleteDatabase
		    // needs it to drop the new database if a later step fails.
		    DbConnectionStringBuilder masterDbString = GetDbMasterString(userName, password, useIntegratedSecurity);
            // Returns false only when the database name is already taken. CreateLoginAndDatabase
            // has then already ended the process with DatabaseAlreadyExists, and this call adds
            // the Cancelled result.
            if(!CreateLoginAndDatabase(masterDbString))
            {
				EndProcess(LocalizedText.GUIStrings.Cancelled, false);
                return;
            }
            
            // after here, we must delete the database if something throws an exception
            try
            {
                // everything that is done from here on out, requires a connection to the db
                CreateDbAccessAndTables(userName, password, useIntegratedSecurity);
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
                AddStatusMessage(LocalizedText.GUIStrings.Error + ": " + LocalizedText.GUIStrings.AttemptingRecovery);
                // Rollback is best effort: if the drop fails, that is logged and shown as
                // FailedDbDelete, but it does not replace the original exception.
                try
				{
					DeleteDatabase(masterDbString, mManager.Preferences.DatabaseName);
                }
                catch (Exception e2)
                {
                    Log.Write(e2);
                    AddStatusMessage(LocalizedText.GUIStrings.FailedDbDelete);
                }
                // The bare throw rethrows the original exception with its stack trace, so the
                // Finished EndProcess below is reached only on success.
                throw;
            }

            EndProcess(LocalizedText.GUIStrings.Finished, true);
        }

        /// <summary>
        /// Opens master and returns false without changing anything if the configured database
        /// already exists. Otherwise it creates the server login first and then the database.
        /// </summary>
        private bool CreateLoginAndDatabase(DbConnectionStringBuilder dbMasterString)
        {
            using (DbConnection dbConnectionMaster = DalFactory.GetDbConnection(dbMasterString))
            {
                dbConnectionMaster.Open();
                if (DoesDatabaseExist(mManager.Preferences.DatabaseName, dbConnectionMaster))
                {
                    EndProcess(LocalizedText.GUIStrings.DatabaseAlreadyExists, false);
                    return false;
                }

                CreateDbLogin(dbConnectionMaster);
                AddStatusMessage(LocalizedText.GUIStrings.CreatingBlankDatabase);
                CreateDatabase(mManager.Preferences.DatabaseName, dbConnectionMaster);
                
                return true;
            }
		}

        private void CreateDbAccessAndTables(string userName, SecureString password, bool useIntegratedSecurity)
        {
	        // Connects to the new database itself rather than master. With integrated security the
	        // Windows identity is used; otherwise the entered SQL login is used, with its password
	        // converted to a plain string.
	        var safeDbString = useIntegratedSecurity
		        ? DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, mManager.Preferences.DatabaseName)
		        : DalFactory.CreateSqlDatabaseConnectionString(mManager.Preferences.DatabaseServer, mManager.Preferences.DatabaseName, userName, SecureStringConverter.SecureStringToString(password));
	        using (DbConnection dbConnection = DalFactory.GetDbConnection(safeDbString))
            {
                dbConnection.Open();
                // The configured DatabaseUser gets its database user and roles before any tables
                // are created, on the same open connection.
                CreateDbUserAndGrantRequiredRoles(mManager.Preferences.DatabaseUser, dbConnection);
                AddStatusMessage(LocalizedText.GUIStrings.CreatingDatabaseTables);
                CreateDatabaseTables(dbConnection);
            }
        }

		/// <summary>
		/// Brackets a SQL identifier and doubles any closing bracket, so a]b becomes [a]]b] and
		/// stays a single identifier; a null name becomes [].
		/// </summary>
		private static string QuoteIdentifier(string name)
		{
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		private void DeleteDatabase(DbConnectionStringBuilder dbMasterString, string dbName)
		{
			// Only the master server has the privileges to delete our database 
		    Log.Write(Log.Type.OPERATION, "Attempting to delete database");
            using (DbConnection dbConnectionMaster = DalFactory.GetDbConnection(dbMasterString))
			{
				dbConnectionMaster.Open();
			    SqlErrorCatcher.SqlToToolControlWrapper(() =>
				    {
					    using (DbCommand cmd = dbConnectionMaster.CreateCommand())
					    {
						    // Switches to master so this session is not using the target database.
						    // SET SINGLE_USER WITH ROLLBACK IMMEDIATE then rolls back and
						    // disconnects other sessions, which would otherwise block DROP
						    // DATABASE.
						    cmd.CommandText = "USE [MASTER]; ALTER DATABASE " + QuoteIdentifier(dbName) + " SET single_user with rollback immediate; DROP DATABASE " + QuoteIdentifier(dbName);
						    cmd.ExecuteNonQuery();
					    }
				    }, ConditionLocations.DalDbDeletion);
			}
		}

        #endregion overrides
    }
}
