using System.IO;
using System.Net;
using System.Net.Mail;
using Database;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService
{
    /// <summary>
    /// Sends mail through the SMTP server of the service parameters. The settings are read at
    /// start and replaced when a parameter update changes them; the password stays encrypted
    /// until a mail is sent. Failures are thrown to the caller.
    /// </summary>
    public class EmailSupport : IEmailSupport
    {
        private readonly IServiceInfo mInfo;
        private readonly object mLock = new object();
        private SmtpParameters mSmtpParameters;
        private string mEncryptedPassword;

        public EmailSupport(IServiceInfo info)
        {
            mInfo = info;
            using (var conn = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                conn.Open();
                var parametersDb = new ServiceParametersDb(conn);
                mSmtpParameters = parametersDb.GetServiceParameters().SmtpParams;
                mEncryptedPassword = parametersDb.Get(ParameterNamesService.SMTP_PASSWORD)?.ValueText;
            }
            info.ServiceEventAggregator.GetEvent<ServiceEvents.SmtpParametersUpdatedEvent>().Subscribe(OnSmtpParametersUpdated, true);
        }

        public void SendEmail(string subject, string body, string[] emailAddresses, string attachmentPath = null,
            bool deleteAttachment = false, bool attachmentInBody = false)
        {
            SmtpParameters smtp;
            string encryptedPassword;
            lock (mLock)
            {
                smtp = mSmtpParameters;
                encryptedPassword = mEncryptedPassword;
            }

            try
            {
                // Contacts without a usable address leave nobody to send to.
                if (emailAddresses == null || emailAddresses.Length == 0)
                {
                    return;
                }
                using (var message = new MailMessage())
                using (var client = new SmtpClient(smtp.HostName, smtp.HostPort) { EnableSsl = smtp.UseSsl })
                {
                    message.From = new MailAddress(smtp.FromAddress, smtp.FromName);
                    foreach (var address in emailAddresses)
                    {
                        message.To.Add(address);
                    }
                    message.Subject = subject;
                    message.Body = body;
                    if (attachmentPath != null && !attachmentInBody)
                    {
                        message.Attachments.Add(new Attachment(attachmentPath));
                    }
                    if (!string.IsNullOrEmpty(smtp.UserName))
                    {
                        client.Credentials = new NetworkCredential(smtp.UserName,
                            string.IsNullOrEmpty(encryptedPassword) ? encryptedPassword : ServiceKeyManager.DecryptKey(encryptedPassword));
                    }
                    client.Send(message);
                }
            }
            finally
            {
                // The message is disposed first, so the attachment file is no longer open here.
                if (deleteAttachment && attachmentPath != null && File.Exists(attachmentPath))
                {
                    File.Delete(attachmentPath);
                }
            }
        }

        public void Dispose()
        {
            mInfo.ServiceEventAggregator.GetEvent<ServiceEvents.SmtpParametersUpdatedEvent>().Unsubscribe(OnSmtpParametersUpdated);
        }

        /// <summary>
        /// A null password means the update left the password as it was.
        /// </summary>
        private void OnSmtpParametersUpdated((SmtpParameters parameters, string encryptedUserPassword) update)
        {
            lock (mLock)
            {
                mSmtpParameters = update.parameters;
                if (update.encryptedUserPassword != null)
                {
                    mEncryptedPassword = update.encryptedUserPassword;
                }
            }
        }
    }
}
