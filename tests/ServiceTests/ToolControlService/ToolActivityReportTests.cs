/*
 * Builds a SQLite service database, writes four event-log rows and runs the ToolActivity report
 * for location 11 in UTC+3. The check is that only the tool removal and tool return at location 11
 * appear, newest first. The session row has no tool and the other row is at location 12, so
 * neither is expected.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Database;
using Database.Update;
using ToolControlReports;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests.ToolControlService
{
    /// <summary>
    /// A scheduled standard report is built as ScheduledReportQueue builds it: request, factory by
    /// type, headers, rows. Run on a SQLite database made by DbUpdater.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class ToolActivityReportTests
    {
        [Fact]
        public void ToolActivityReportListsToolsOutAndBackAtItsLocationNewestFirst()
        {
            var engine = DalFactory.SQLEngine;
            var path = Path.Combine(ProgramDataFixture.Folder, "report-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                var connectionString = ProgramDataFixture.SqliteServiceDatabase(path);

                using (var conn = DalFactory.GetDbConnection(connectionString))
                {
                    conn.Open();
                    // Gives location 11 a location-tree row relating it to itself.
                    new LocationTreeDb(conn).AddSelfRelation(11);
                    var eventLog = new EventLogDb(conn, true);
                    // Worked example: 10:00 and 12:00 UTC become 1:00 PM and 3:00 PM in UTC+3, and
                    // 12:00 is listed first.
                    var time = new DateTime(2024, 6, 1, 10, 0, 0, DateTimeKind.Utc);
                    eventLog.AddEventLog(new WcfEventLog { EventTime = time, Action = LogActions.ToolRemovedFromInventory, ToolId = 100, LocationSourceID = 11, EmployeeId = 7 });
                    eventLog.AddEventLog(new WcfEventLog { EventTime = time.AddHours(1), Action = LogActions.SessionCompleted, LocationSourceID = 11, EmployeeId = 7 });
                    eventLog.AddEventLog(new WcfEventLog { EventTime = time.AddHours(2), Action = LogActions.ToolReturned, ToolId = 100, LocationSourceID = 11, EmployeeId = 7 });
                    // Location 12 row: tool 101 must not appear in the report for location 11.
                    eventLog.AddEventLog(new WcfEventLog { EventTime = time.AddHours(3), Action = LogActions.ToolReturned, ToolId = 101, LocationSourceID = 12, EmployeeId = 7 });
                }

                // Location 11, times in UTC+3 ("Etc/GMT-3").
                var request = new WcfReportRequestData(ReportTypes.ToolActivity, connectionString, "en-US", "Etc/GMT-3", 11, null, (long)ReportTypes.ToolActivity);
                var report = ReportFactory.CreateReport(request, null);
                var headers = report.GetReportHeaders(false, false, out _);
                var rows = report.GetReportData(headers, request);

                // Looks up a column's index by header name, so the check does not depend on column
                // order.
                int Column(string name) => headers.FindIndex(h => h.Name == name);
                Assert.Equal(new[] { "6/1/2024 3:00:00 PM 100", "6/1/2024 1:00:00 PM 100" },
                    rows.Select(r => r[Column(nameof(WcfEventLog.EventTime))] + " " + r[Column(nameof(WcfEventLog.ToolId))]));
            }
            finally
            {
                // Restores the engine saved at the start, for the other tests in the collection.
                DalFactory.SQLEngine = engine;
                SQLiteConnection.ClearAllPools();
                File.Delete(path);
            }
        }
    }
}
