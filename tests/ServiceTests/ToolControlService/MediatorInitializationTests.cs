using System.IO;
using System.Linq;
using Common;
using Database;
using Database.Update;
using ToolControlSystem.Enums;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// The real Mediator starts on the SQL Server stand-in: its initialization creates the service database's tables,
    /// and the service parameters, then runs the rest of InitializeLongRunning with no SqlException; updating the database again adds nothing.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class MediatorInitializationTests
    {
        [Fact]
        public void MediatorCreatesTheTablesOnTheStandInAndASecondUpdateAddsNothing()
        {
            var logFolder = Path.Combine(ProgramDataFixture.Folder, "MediatorLogs");
            Log.SelfHost(logFolder, "Mediator");
            var mediator = StandInDatabase.StartMediator(StandInDatabase.Preferences("MediatorInit"));
            Assert.True(mediator.Initialized);
            try
            {
                new DbUpdater(mediator.DbConnectionString).DbUpdate();
                Log.Flush();

                var log = string.Join("\n", Directory.GetFiles(logFolder).Select(ReadShared));
                Assert.Matches(@"Database tables updated \([1-9][0-9]* tables or columns added\)", log);
                Assert.Contains("Active Device Serial Numbers: (0)", log);
                Assert.Contains("System initialization complete", log);
                Assert.Contains("Database tables updated (0 tables or columns added)", log);
                Assert.DoesNotContain("SqlException", log);
                // The service's own start stores the service parameters that a log-in reads.
                using (var conn = DalFactory.GetDbConnection(mediator.DbConnectionString))
                {
                    conn.Open();
                    Assert.Equal((int)AuthenticationMode.OFF, new ServiceParametersDb(conn).Get(ParameterNamesService.AUTHENTICATION_MODE).ValueLong);
                }
            }
            finally
            {
                mediator.Dispose();
            }
        }

        private static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
