using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Database;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests.ServiceConfig
{
    /// <summary>
    /// The data-retention purge (DataRetentionVM, the service's automated retention) deletes with
    /// EventLogDb.DeleteByMaxDate, written for SQL Server (DELETE TOP, @@ROWCOUNT). On a SQLite
    /// database made by DbUpdater it refuses before any SQL runs and every event stays. (DbUpdater
    /// makes the device schema here: the service schema's default rows use OUTPUT INSERTED.)
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class DataRetentionPurgeTests
    {
        [Fact]
        public void PurgeByDateIsRefusedOnSqliteAndKeepsEveryEvent()
        {
            var engine = DalFactory.SQLEngine;
            var path = Path.Combine(ProgramDataFixture.Folder, "purge-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                var connectionString = ProgramDataFixture.SqliteServiceDatabase(path);

                using (var conn = DalFactory.GetDbConnection(connectionString))
                {
                    conn.Open();
                    var eventLog = new EventLogDb(conn, true);
                    var cutoff = new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc);
                    eventLog.AddEventLog(new WcfEventLog { EventTime = cutoff.AddDays(-30), Action = LogActions.SessionCompleted, EmployeeId = 1 });
                    eventLog.AddEventLog(new WcfEventLog { EventTime = cutoff.AddDays(1), Action = LogActions.SessionCompleted, EmployeeId = 1 });

                    var reported = new List<int>();
                    Assert.Throws<NotSupportedException>(() => eventLog.DeleteByMaxDate(cutoff, reported.Add));
                    Assert.Empty(reported);
                    using (var cmd = DalFactory.GetDbCommand("SELECT COUNT(*) FROM EventLog", conn))
                    {
                        Assert.Equal(2L, cmd.ExecuteScalar());
                    }
                }
            }
            finally
            {
                DalFactory.SQLEngine = engine;
                SQLiteConnection.ClearAllPools();
                File.Delete(path);
            }
        }
    }
}
