/*
 * Creates the service's SQL Server login through the shared confirm-then-execute chain, using the
 * admin credentials the user chose to open a connection to master. If the service preferences use
 * Windows authentication, it stops early: it posts a notice and ends the process as not supported,
 * so CreateDbLogin is never called.
 */
using System;
using System.Data.Common;
using System.Security;
using Database;
using GuiShared;
using Service_Config.UserControls;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Service_Config.Database
{
    public class CreateSqlLoginOverlayVM : AbstractPerformSqlTaskOverlayVM
    {
        public const string IntegratedSecurityNotSupportedMessage = "Automatic creation of SQL user is not currently supported when using integrated security.\nPlease contact technical support if you require assistance.";

        protected override string UserConfirmQuestion => GUIStrings.CreateSqlLoginAreYouSure;
        protected override ConditionLocations ConditionLocation => ConditionLocations.DbAdminConnect_CreateLogin_NONE;

        public CreateSqlLoginOverlayVM(IServiceConfigScreenManager manager, Action callback) : base(manager, callback)
        {

        }

        protected override void ExecuteDatabaseProcess(string userName, SecureString password, bool useIntegratedSecurity)
        {
            Common.Log.Write(Common.Log.Type.INFO, "Attempting to create SQL login");
            AddStatusMessage(GUIStrings.CreatingSqlLogin);
            // This checks the service's stored preference, not useIntegratedSecurity, which only
            // says how the admin connection logs in.
            if (mManager.Preferences.DatabaseUseWindowsAuthentication)
            {
                AddStatusMessage("********************");
                AddStatusMessage(IntegratedSecurityNotSupportedMessage);
                AddStatusMessage("********************");
                base.EndProcess(GUIStrings.NotSupported, false);
                return;
            }
            DbConnectionStringBuilder dbMasterConnectionString = GetDbMasterString(userName, password, useIntegratedSecurity);
            using (DbConnection dbConnectionMaster = DalFactory.GetDbConnection(dbMasterConnectionString))
            {
                dbConnectionMaster.Open();
                // An existing login is left unchanged and reported as already present.
                CreateDbLogin(dbConnectionMaster);
            }

            EndProcess(GUIStrings.Finished, true);
        }
    }
}
