using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ServiceTests
{
    /// <summary>
    /// An admin sets the SMTP settings of the service parameters and sends a mail, which arrives at
    /// the SMTP server that build-and-test.sh starts (Debian's python3-aiosmtpd, Mailbox handler): its port in
    /// TOOLCONTROL_SMTP_PORT, its maildir in TOOLCONTROL_SMTP_MAILBOX.
    /// </summary>
    [Collection(ProgramDataCollection.Name)]
    public class SendEmailTests
    {
        [Fact]
        public void SendEmailReachesTheSmtpServerOfTheServiceParameters()
        {
            var port = int.Parse(Environment.GetEnvironmentVariable("TOOLCONTROL_SMTP_PORT") ?? "2525");
            var maildir = Path.Combine(Environment.GetEnvironmentVariable("TOOLCONTROL_SMTP_MAILBOX") ?? "", "new");
            using (var service = new ServiceOnStandIn("SendEmail"))
            {
                service.AddEmployee("ada", "Secret#1");
                var callbacks = new RecordingCallbacks();
                var admin = service.Connect<IAdminClientService>(callbacks);
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));
                var smtp = new SmtpParameters { HostName = "127.0.0.1", HostPort = port, FromName = "Tool Control", FromAddress = "toolcontrol@crib.example" };
                // The update's callback to this admin can overtake the reply and leave Mono's client waiting: the update is
                // seen in the callback, and the mail goes from a second admin's channel.
                Task.Run(() => admin.ParametersUpdate(new WcfServiceParameters { SmtpParams = smtp }, null, null));
                var updated = (WcfServiceParameters)callbacks.WaitFor(nameof(RecordingCallbacks.OnServiceParametersUpdated), TimeSpan.FromSeconds(30))?[0];
                Assert.Equal(port, updated?.SmtpParams.HostPort);
                admin = service.Connect<IAdminClientService>(new RecordingCallbacks());
                Assert.Equal(AuthenticationResult.Success, admin.AdminLogIn("ada", "Secret#1", null));

                var subject = "Calibration due " + Guid.NewGuid().ToString("N");
                admin.SendEmail(subject, "Torque wrench TW-7 is due for calibration.", new[] { "crib@crib.example" });

                var waited = Stopwatch.StartNew();
                string mail = null;
                while (mail == null && waited.Elapsed < TimeSpan.FromSeconds(30))
                {
                    mail = Directory.Exists(maildir) ? Directory.GetFiles(maildir).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(subject)) : null;
                    Thread.Sleep(200);
                }
                Assert.NotNull(mail);
                Assert.Contains("From: \"Tool Control\" <toolcontrol@crib.example>", mail);
                Assert.Contains("To: crib@crib.example", mail);
                Assert.Contains("Torque wrench TW-7 is due for calibration.", mail);
            }
        }
    }
}
