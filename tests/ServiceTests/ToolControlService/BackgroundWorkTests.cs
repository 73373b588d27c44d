using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Transactions;
using Common.EventAggregator;
using Database.Getters;
using Database.Update;
using ToolControlService;
using ToolControlService.FileManagement;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// The service's own work while it runs, on the stand-in: a scheduled report and a status-change notification mailed
    /// to the SMTP server build-and-test.sh starts (aiosmtpd, its Maildir in TOOLCONTROL_SMTP_MAILBOX), event-log
    /// retention at start and the daily cleanup when the date changes (a device marked offline: DeviceServiceTests).
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class BackgroundWorkTests
    {
        private static void Execute(ServiceOnStandIn service, IServiceUpdateManager update)
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
                service.Mediator.ExecuteUpdater(update, -1);
        }

        /// <summary>The text of the first message that arrives for the address, or null after the timeout.</summary>
        private static string WaitForMail(string address, TimeSpan timeout)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("TOOLCONTROL_SMTP_MAILBOX") ?? "mailbox", "new");
            var end = DateTime.UtcNow + timeout;
            do
            {
                var message = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(address)) : null;
                if (message != null)
                    return message;
                Thread.Sleep(250);
            }
            while (DateTime.UtcNow < end);
            return null;
        }

        [Fact]
        public void ScheduledReportAndStatusNotificationAreMailedAndOldEventsPurged()
        {
            using (var service = new ServiceOnStandIn("Mail"))
            {
                var employee = service.AddEmployee("mia", "Secret#1");
                var address = "mia." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
                using (var conn = service.OpenDatabase())
                {
                    employee.Email = address;
                    new EmployeeDb(conn, true).Update(employee);
                }
                Execute(service, new DeviceServiceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = "Z9AAV002", SoftwareVersion = "9.18.1.0403" }, ParentLocationId = 1 }, service.Mediator.UserDefinedFieldCache, false));
                Execute(service, new ServiceParameterServiceUpdater(new WcfServiceParameters { SmtpParams = new SmtpParameters
                {
                    HostName = "127.0.0.1", HostPort = int.Parse(Environment.GetEnvironmentVariable("TOOLCONTROL_SMTP_PORT") ?? "25"), FromAddress = "toolcontrol@example.com", FromName = "Tool Control"
                } }, null));
                Execute(service, new NotificationServiceUpdater(new WcfNotificationUpdate { SourceLocationId = 1, DestEmployeeId = employee.Id, EmailAllStatuses = true, EmailEvents = new ToolStatuses[0], TextEvents = new ToolStatuses[0] }));

                // A tool's status change reported to the service (as SystemService.ReportEventLog hands it on) is mailed
                // to the employee notified for it.
                using (new TransactionScope(TransactionScopeOption.Suppress))
                    service.Mediator.ReportEventLogs(new List<WcfEventLog>
                {
                    new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.Toolcheckin, ToolId = 1, LocationSourceID = 2, DataType = EventLogDataTypes.StatusType, DataIDIs = (int)ToolStatuses.RepairRequested },
                    new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.ToolRemovedFromInventory, ToolId = 1, LocationSourceID = 1 },
                    new WcfEventLog { EventTime = DateTime.UtcNow.AddDays(-60), Action = LogActions.AuditCompleted, LocationSourceID = 1, Data = "old" },
                    new WcfEventLog { EventTime = DateTime.UtcNow.AddDays(-10), Action = LogActions.AuditCompleted, LocationSourceID = 1, Data = "recent" },
                });
                var notification = WaitForMail(address, TimeSpan.FromSeconds(30));
                Assert.Contains("Subject: " + GUIStrings.ToolControlSystemNotification, notification);
                File.Delete(Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("TOOLCONTROL_SMTP_MAILBOX") ?? "mailbox", "new")).Single(f => File.ReadAllText(f).Contains(address)));

                // A report scheduled every day a minute from now: the scheduler queues what is due within 90 s and mails it
                // at once. The updater raises the scheduler's event inside its transaction, where SQL Server holds the
                // scheduler's read until the commit and the stand-in (SQLite) answers it from before: the scheduler is
                // asked again after the commit, as the service's start asks it.
                var at = DateTime.UtcNow.AddMinutes(1);
                Execute(service, new ScheduledReportServiceUpdater(new WcfScheduledReport
                {
                    Description = "Daily events", ReportStandardId = (int)ReportTypes.ToolActivity, LocationId = 1, DestEmployeeId = employee.Id, DayOfWeek = 127,
                    TimeOfDayMinutes = at.Hour * 60 + at.Minute, TimeZoneId = "UTC", DateTimeFormat = "en-US", Language = Languages.English, AttachmentType = ReportAttachmentTypes.Html
                }));
                using (var scheduler = new ScheduledReportQueue(service.Mediator))
                {
                    scheduler.OnScheduledReportUpdated(-1);
                    var report = WaitForMail(address, TimeSpan.FromSeconds(60));
                    Assert.Contains("Subject: Daily events", report);
                    // The attachment is the tool-activity report, with the tool taken out logged above.
                    var attachment = report.Substring(report.IndexOf("content-disposition: attachment", StringComparison.OrdinalIgnoreCase)).Split('\n')
                        .Skip(1).Select(l => l.Trim()).SkipWhile(l => l.Length == 0).TakeWhile(l => l.Length > 0 && !l.StartsWith("--"));
                    Assert.Contains(nameof(LogActions.ToolRemovedFromInventory), Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(attachment))));
                }

                // Event-log retention of 30 days, as the service runs it at its start and after midnight.
                service.Preferences.IsAutoClearHistoryEnabled = true;
                service.Preferences.AutoClearHistoryDays = 30;
                using (new TransactionScope(TransactionScopeOption.Suppress))
                    new AutomatedDataRetentionManager(service.Preferences, service.Mediator.DbConnectionString).AutomatedDataCleanup();
                using (var conn = service.OpenDatabase())
                {
                    var data = new EventLogDb(conn, true).GetByTimeRange(DateTime.UtcNow.AddYears(-1), DateTime.UtcNow, new[] { (int)LogActions.AuditCompleted }).Select(e => e.Data).ToList();
                    Assert.Equal(new[] { "recent" }, data);
                }
            }
        }

        [Fact]
        public void DateChangeCleansOldTransferFiles()
        {
            using (var service = new ServiceOnStandIn("DateChange"))
            {
                // The daily cleanup: transfer files older than a day go, newer ones stay.
                Directory.CreateDirectory(FileTypesLocator.TemporaryFileDir);
                var old = Path.Combine(FileTypesLocator.TemporaryFileDir, "old.part");
                var fresh = Path.Combine(FileTypesLocator.TemporaryFileDir, "fresh.part");
                File.WriteAllText(old, "old");
                File.WriteAllText(fresh, "fresh");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
                service.Mediator.ServiceEventAggregator.GetEvent<ToolControlSystem.Events.DateChangedEvent>().Publish(null);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(fresh));
            }
        }
    }
}
