/*
 * Remaps the configured database user on an existing tool control database. The method connects
 * through the tool control database connection string and stops if that database does not exist.
 * It then drops any database principal already named like DatabaseUser and recreates it with its
 * required roles through the inherited CreateDbUserAndGrantRequiredRoles. If the saved preferences
 * use Windows authentication, the task is rejected at the start with a boxed notice and EndProcess
 * reports NotSupported.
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
    public class MapUserToDbOverlayVM : AbstractPerformSqlTaskOverlayVM
    {
        /// <summary>
        /// Shown between two lines of asterisks when the saved preferences use Windows
        /// authentication.
        /// </summary>
        public const string IntegratedSecurityNotSupportedMessage = "Automatic mapping of user to database is not currently supported when using integrated security.\n" +
                                                                    "Please contact technical support if you require assistance.";

	    #region overrides
	    protected override string UserConfirmQuestion
	    {
		    get { return LocalizedText.GUIStrings.MapUserToDbAreYouSure; }
	    }

	    protected override ConditionLocations ConditionLocation
	    {
		    get { return ConditionLocations.PerMapUserToDb; }
	    }

	    public MapUserToDbOverlayVM(UserControls.IServiceConfigScreenManager manager, Action callback) : base(manager, callback)
	    {
	    }

	    /// <summary>
	    /// Same bracket quoting as the other overlays: each ] is doubled, and null gives [].
	    /// </summary>
	    private static string QuoteIdentifier(string name)
	    {
		    return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
	    }

	    protected override void ExecuteDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity)
	    {
		    Log.Write(Log.Type.OPERATION, "Attempting to map user to database");
		    AddStatusMessage(LocalizedText.GUIStrings.MapUserToDatabase ?? "");

            // This check reads the saved preference, not the useIntegratedSecurity argument.
            if (mManager.Preferences.DatabaseUseWindowsAuthentication)
            {
                AddStatusMessage("********************");
                AddStatusMessage(IntegratedSecurityNotSupportedMessage);
                AddStatusMessage("********************");
                EndProcess(LocalizedText.GUIStrings.NotSupported, false);
                return;
            }

            // Connects with the tool control database string rather than master, so the existence
            // check and the user commands run on that connection with the entered credentials.
            DbConnectionStringBuilder originalDbString = GetDbToolControlString(userName, password, useIntegratedSecurity);
		    using (DbConnection dbConnection = DalFactory.GetDbConnection(originalDbString))
		    {
			    dbConnection.Open();
			    if (!DoesDatabaseExist(mManager.Preferences.DatabaseName, dbConnection))
			    {
				    EndProcess(LocalizedText.GUIStrings.DatabaseDoesntExist, false);
				    return;
			    }

				SqlErrorCatcher.SqlToToolControlWrapper(() =>
				    {
						using (DbCommand cmd = dbConnection.CreateCommand())
						{
							AddStatusMessage(LocalizedText.GUIStrings.CheckingForOldDatabaseUser);
							// The user name is passed as a parameter. The database name cannot be
							// a parameter in USE, so it is bracket-quoted instead. ExecuteScalar
							// returns null when no principal matches.
							cmd.CommandText = "USE " + QuoteIdentifier(mManager.Preferences.DatabaseName) +
											  "; SELECT * FROM sys.database_principals WHERE name = @userName";
							DbParameter userNameParameter = cmd.CreateParameter();
							userNameParameter.ParameterName = "@userName";
							userNameParameter.Value = mManager.Preferences.DatabaseUser ?? string.Empty;
							cmd.Parameters.Add(userNameParameter);
                            Object ret = cmd.ExecuteScalar();
                            Log.Write("Tool control user attached to db: " + ret);
                            if (ret != null)
							{
								AddStatusMessage(LocalizedText.GUIStrings.RemovingOldDatabaseUser);
								// The parameter is cleared because DROP USER takes the name as a
								// quoted identifier, not as a parameter.
								cmd.Parameters.Clear();
								cmd.CommandText = "USE " + QuoteIdentifier(mManager.Preferences.DatabaseName) + "; DROP USER " + QuoteIdentifier(mManager.Preferences.DatabaseUser);
                                cmd.ExecuteNonQuery();
                            }
							// Then create new user
                            CreateDbUserAndGrantRequiredRoles(mManager.Preferences.DatabaseUser, dbConnection);
						}
				    }, ConditionLocation);
		    }

		    EndProcess(LocalizedText.GUIStrings.Finished, true);
	    }

	    #endregion overrides
    }
}
