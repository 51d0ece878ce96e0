/*
 * Holds the mail item that builders produce and the shared helper that addresses one to the
 * administrators. An IEmailItemBuilder returns EmailItem objects. ToSmtpMail copies recipient,
 * subject and plain-text body into an EASendMail SmtpMail, with the sender taken from the given
 * SMTP profile.
 */
using EASendMail;
using Zentevik.GALNENIA.SpeechExec;
using SEESRServerCommon.Server.Settings;
using SpExec.Core.Email.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SEEDNSSrServerImpl.Mail
{
    public interface IEmailItemBuilder
    {
        IEnumerable<EmailItem> BuildEmails();
    }

    public class EmailItem
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public SmtpMail ToSmtpMail(SmtpProfile profile)
        {
            return new SmtpMail
            {
                From = profile.SenderAddress,
                To = To,
                Subject = Subject,
                TextBody = Body
            };
        }

        /// <summary>
        /// One mail to every address in the AdminEmails registry setting; null when none is set.
        /// </summary>
        public static IEnumerable<EmailItem> ToAdministrators(string subject, string body)
        {
            Trace.LogEnter("EmailItem", "ToAdministrators");

            var settings = MailRegistrySettings.Instance;
            // A failed Read and a blank setting both give null, not an empty sequence, so callers
            // must handle null.
            if (!settings.Read() || string.IsNullOrWhiteSpace(settings.AdminEmails))
            {
                Trace.LogUsage("AdminEmails is not set: the mail '" + subject + "' is not sent.");
                return null;
            }

            // Both ';' and ',' separate addresses, empty entries are dropped and each is trimmed:
            // " a ; b,," gives "a" and "b", joined as "a,b" into a single mail for all
            // administrators.
            var addresses = settings.AdminEmails.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim());
            return new[] { new EmailItem { To = string.Join(",", addresses), Subject = subject, Body = body } };
        }
    }
}
