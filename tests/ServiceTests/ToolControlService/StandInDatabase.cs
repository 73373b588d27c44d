using System;
using System.Diagnostics;
using System.Threading;
using ToolControlOperations;
using ToolControlService;
using ToolControlSystem;
using ToolControlSystem.FileTransfer;

namespace ServiceTests
{
    /// <summary>
    /// A service database on the SQL Server stand-in (stubs/SqlServer) that build-and-test.sh starts and names in
    /// TOOLCONTROL_SQL_SERVER ("127.0.0.1,port"); without it, 127.0.0.1 on the default port. The service logs in with
    /// a SQL login whose password is stored as Service_Config stores it: encrypted with the service's key pair.
    /// </summary>
    internal static class StandInDatabase
    {
        public static ServicePreferences Preferences(string databaseName)
        {
            var preferences = new ServicePreferences
            {
                DatabaseServer = Environment.GetEnvironmentVariable("TOOLCONTROL_SQL_SERVER") ?? "127.0.0.1",
                DatabaseName = databaseName + Guid.NewGuid().ToString("N").Substring(0, 8),
                DatabaseUseWindowsAuthentication = false,
                DatabaseUser = "toolcontrol",
            };
            FileTypesLocator.ConfigForServiceOrServiceConfig(preferences, true);
            ServiceKeyManager.MakeNewAsymmetricKeys();
            preferences.DatabasePassword_V9_0_6_X = KeyManager.EncryptKey("StandIn1");
            return preferences;
        }

        /// <summary>The real Mediator on the database, once its initialization (InitializeLongRunning) has completed.</summary>
        public static Mediator StartMediator(ServicePreferences preferences)
        {
            var mediator = new Mediator(preferences, true);
            var waited = Stopwatch.StartNew();
            while (!mediator.Initialized && waited.Elapsed < TimeSpan.FromMinutes(5))
            {
                Thread.Sleep(200);
            }
            return mediator;
        }
    }
}
