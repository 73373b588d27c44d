using System;

namespace ToolControlService
{
    public interface IEmailSupport : IDisposable
    {
        /// <summary>
        /// Sends one mail to all addresses. With attachmentInBody the file is not attached (its text
        /// is already the body); deleteAttachment removes the file after sending.
        /// </summary>
        void SendEmail(string subject, string body, string[] emailAddresses, string attachmentPath = null,
            bool deleteAttachment = false, bool attachmentInBody = false);
    }
}
