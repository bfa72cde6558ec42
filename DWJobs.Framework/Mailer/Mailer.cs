using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using log4net;
using System.Net.Mail;

namespace DWJobs.Common
{
    public class Mailer
    {
        /// <summary>
        /// Send mail to a single email recepient
        /// </summary>
        /// <param name="from">From: email address</param>
        /// <param name="to">To: email address</param>
        /// <param name="subject">subject string</param>
        /// <param name="body">email body</param>
        /// <param name="attachmentFilePathAndUserName">Dictionatry where file name is mapped to attachment name</param>
        /// <param name="log"></param>
        public static void SendMailMessage(string from,
                                            string to,
                                            string subject,
                                            string body,
                                            Dictionary<string, string> attachmentFilePathAndUserName,
                                            ILog log)
        {
            string SmtpServer = System.Configuration.ConfigurationManager.AppSettings["smtpServer"];
            try
            {
                // A malformed address throws FormatException here, which is logged below and not
                // rethrown. Disposing the message also disposes its attachments, which closes the
                // streams opened in AddAttachment.
                using (MailMessage message = new MailMessage(from, to, subject, body))
                {
                    if (attachmentFilePathAndUserName != null)
                    {
                        foreach (KeyValuePair<string, string> fileAndUserName in attachmentFilePathAndUserName)
                            AddAttachment(message, fileAndUserName.Key, fileAndUserName.Value);
                    }
                    using SmtpClient client = new SmtpClient(SmtpServer);
                    // Authenticates as the Windows identity of the running process.
                    client.UseDefaultCredentials = true;
                    log.Info(string.Format("Sending e-mail message  From: {0}  To: {1}  Subject: {2}", from, to, subject));
                    client.Send(message);
                }
                log.Info("e-mail message sent.");
            }

            catch (FormatException exception)
            {
                // Only format and SMTP failures are swallowed. Others, such as a missing
                // attachment file, propagate to the caller.
                log.Error("Cannot send e-mail message", exception);
            }
            catch (SmtpException exception)
            {
                log.Error("Cannot send e-mail message", exception);
            }
        }

        /// <summary>
        /// Add an attachment to the given email message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="fileFullName">The file to attach</param>
        /// <param name="fileNameInMail">The name given to the file when sent in mail</param>
        private static void AddAttachment(MailMessage message, string fileFullName, string fileNameInMail)
        {
            // The stream stays open until the message that owns the attachment is disposed.
            System.IO.FileStream fs = new System.IO.FileStream(fileFullName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            Attachment item = new Attachment(fs, fileNameInMail);
            message.Attachments.Add(item);
        }
    }
}
