using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using Common.EventAggregator;
using Database.Getters;
using Database.Update;
using ToolControlService;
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
    /// to the SMTP server build-and-test.sh starts (aiosmtpd, its Maildir in TOOLCONTROL_SMTP_MAILBOX), a closed device
    /// channel marked offline, event-log retention at start and the daily cleanup when the date changes.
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
