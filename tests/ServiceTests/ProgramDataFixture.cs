using System;
using System.Data.Common;
using System.IO;
using Database;
using ToolControlSystem.FileTransfer;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// Points the program-data folder at a temp folder. FileTypesLocator reads the override once,
    /// so it is set before any test of the collection touches it.
    /// </summary>
    public class ProgramDataFixture
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "tcs-programdata-" + Guid.NewGuid().ToString("N"));

        static ProgramDataFixture()
        {
            Environment.SetEnvironmentVariable(FileTypesLocator.PROGRAM_DATA_OVERRIDE_VARIABLE, Folder);
        }

        /// <summary>
        /// A new SQLite service database at path, made by DbUpdater, with DalFactory.SQLEngine set to SQLite (the test
        /// sets it back). Its connections do not enlist: Mono's WCF leaves an ambient transaction on a thread that opened
        /// a ServiceHost or channel factory (an earlier test may have).
        /// </summary>
        public static DbConnectionStringBuilder SqliteServiceDatabase(string path)
        {
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLite;
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(path, new byte[0]);
            var connectionString = DalFactory.CreateSqliteFileDatabaseConnectionString("Service");
            connectionString["Data Source"] = path;
            connectionString["Enlist"] = false;
            new DbUpdater(connectionString, false).DbUpdate();
            return connectionString;
        }
    }

    [CollectionDefinition(Name)]
    public class ProgramDataCollection : ICollectionFixture<ProgramDataFixture>
    {
        public const string Name = "ProgramData";
    }
}
