/*
 * Builds an administrator mail confirming that the mail settings work, stamped with this machine's
 * name and the local time when BuildEmails runs.
 */
using System;
using System.Collections.Generic;

namespace SEEDNSSrServerImpl.Mail
{
    public class TestEmailItemBuilder : IEmailItemBuilder
    {
        public IEnumerable<EmailItem> BuildEmails()
        {
            return EmailItem.ToAdministrators("SR server test e-mail",
                $"This test e-mail was sent by the speech recognition service on {Environment.MachineName} at {DateTime.Now}, " +
                "because a dictation named SRSTestEmail_* reached its input folder. The mail settings work.");
        }
    }
}
