/*
 * Mails the administrators about licence errors without sending anything itself. Initialize
 * attaches OnLicenseError to the licence manager's LicenseError event and Deinitialize detaches
 * it. Each error is turned into a small builder holding the finished body text, which goes to the
 * mail manager through EnqueueMail. The builder's BuildEmails then produces the actual mail items.
 */
using System.Collections.Generic;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;
using SEEDNSSrServerImpl.Mail;
using SEESRServerCommon.Server.Licensing;

namespace SEEDNSSrServerImpl.Licensing
{
    /// <summary>
    /// Mails the administrators about each licence error that the licence manager reports while the service runs.
    /// </summary>
    public class LicenseErrorHandler : IDeinitializableComponent
    {
        private const string CLASS_NAME = "LicenseErrorHandler";

        private readonly MailManager _mailManager;
        private readonly SRServiceLicenseManager _licenseManager;
        private readonly QueueManager _queueManager;

        public LicenseErrorHandler(MailManager mailManager, SRServiceLicenseManager licenseManager, QueueManager queueManager)
        {
            _mailManager = mailManager;
            _licenseManager = licenseManager;
            _queueManager = queueManager;
        }

        public void Initialize()
        {
            Trace.LogEnter(CLASS_NAME, "Initialize");

            // Each call adds one more subscription, so calling Initialize twice would mail every
            // error twice, and one Deinitialize would remove only one of them.
            _licenseManager.LicenseError += OnLicenseError;
        }

        public void Deinitialize()
        {
            Trace.LogEnter(CLASS_NAME, "Deinitialize");

            _licenseManager.LicenseError -= OnLicenseError;
        }

        private void OnLicenseError(object sender, string reason)
        {
            Trace.LogEnter(CLASS_NAME, "OnLicenseError");

            // The queue count is read here when the error arrives, not when the mail is built. For
            // example, reason "expired" with 3 active items gives two lines: the reason, then
            // "Dictations waiting in the queue: 3".
            _mailManager.EnqueueMail(new LicenseErrorEmailItemBuilder(
                $"The speech recognition service reports a licence error: {reason}\r\n" +
                $"Dictations waiting in the queue: {_queueManager.ActiveCount}"));
        }

        private class LicenseErrorEmailItemBuilder : IEmailItemBuilder
        {
            private readonly string _body;

            public LicenseErrorEmailItemBuilder(string body)
            {
                _body = body;
            }

            public IEnumerable<EmailItem> BuildEmails()
            {
                // When no administrator address is set, ToAdministrators returns null and this
                // builder passes that null on.
                return EmailItem.ToAdministrators("SR server licence error", _body);
            }
        }
    }
}
