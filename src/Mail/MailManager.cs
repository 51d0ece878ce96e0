/*
 * Callers queue email items, and a background task sends them in batches over the loaded SMTP
 * profile. It drains the queue up to EmailSendBatchSize items at a time, converts each item to an
 * SmtpMail and sends the batch through one ConnectAndSendMultiple call. AllSent is raised when a
 * batch goes out and the queue is then empty. Initialize must run before Start, SendTestEmail or
 * EnqueueMail, because it creates the queue and stores the delivery helper.
 */
using EASendMail;
using Zentevik.GALNENIA.SpeechExec;
using SEESRServerCommon.Server.Helpers;
using SpExec.Core.Email.Profiles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SEEDNSSrServerImpl.Mail
{
    public class MailManager
    {
        private ConcurrentQueue<EmailItem> _emailQueue;
        private CancellationToken _cancellationToken;
        private SmtpProfile _profile;
        private DeliveryHelper _deliveryHelper;
        private TestEmailItemBuilder _testEmailItemBuilder;

        /// <summary>
        /// This is read on every pass of the inner loop, so 120 queued items go out as batches of
        /// 50, 50 and 20.
        /// </summary>
        public int EmailSendBatchSize = 50;

        /// <summary>
        /// A second call replaces the queue, which drops any item still waiting in the old one.
        /// </summary>
        public void Initialize(CancellationToken cancellationToken, DeliveryHelper deliveryHelper)
        {
            _emailQueue = new ConcurrentQueue<EmailItem>();
            _cancellationToken = cancellationToken;
            _deliveryHelper = deliveryHelper;
            _testEmailItemBuilder = new TestEmailItemBuilder();
        }

        private static MailManager _instance;

        /// <summary>
        /// The instance is created lazily on first access, but its fields stay null until
        /// Initialize is called.
        /// </summary>
        public static MailManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MailManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// If the token is already cancelled, StartNew does not run the loop. After that, SendMails
        /// stops at its own cancellation check.
        /// </summary>
        public void Start()
        {

            Task.Factory.StartNew(() =>
            {
                SendMails();

            }, _cancellationToken);
        }
        /// <summary>
        /// This sets the profile that SendMails uses for every batch. It returns false when the
        /// helper yields no profile.
        /// </summary>
        public bool LoadProfile()
        {
            _profile = _deliveryHelper.LoadSmtpProfile();
            return _profile != null;
        }

        private void InnerSendTestMail()
        {
            try
            {
                // A profile of its own, so that the send loop's profile stays as it is.
                var profile = _deliveryHelper.LoadSmtpProfile();
                if (profile != null)
                {
                    var testEmails = _testEmailItemBuilder.BuildEmails();
                    if (testEmails != null)
                    {
                        // Select is deferred, so conversion runs while ConnectAndSendMultiple
                        // enumerates it, and its exceptions reach the catch below.
                        var messages = testEmails.Select(e => e.ToSmtpMail(profile));
                        profile.ConnectAndSendMultiple(messages);
                    }
                }
                else
                {
                    Trace.LogUsage("Cannot send test email. Please see previous error messages for more information.");
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex.Message, null);
            }
        }

        public void SendTestEmail()
        {
            Task.Factory.StartNew(() =>
            {
                InnerSendTestMail();

            }, _cancellationToken);
        }

        /// <summary>
        /// The profile is loaded once, before the loop. If it is missing, the method logs and
        /// returns, and mail queued later is not sent.
        /// </summary>
        private void SendMails()
        {
            EmailItem emailItem;
            List<SmtpMail> messages = new List<SmtpMail>();
            if (LoadProfile())
            {
                while (!_cancellationToken.IsCancellationRequested)
                {
                    // This becomes true only after ConnectAndSendMultiple returns without
                    // throwing.
                    bool anySent = false;
                    try
                    {
                        // The count is checked before TryDequeue, so no item is taken out of the
                        // queue once the batch is full.
                        while ((messages.Count < EmailSendBatchSize) && _emailQueue.TryDequeue(out emailItem))
                        {
                            // An item that cannot be converted is dropped alone; the others go out.
                            try
                            {
                                SmtpMail msg = emailItem.ToSmtpMail(_profile);
                                messages.Add(msg);
                            }
                            catch (Exception ex)
                            {
                                Trace.LogError(ex.Message, null);
                            }
                        }
                        if (messages.Count > 0)
                        {
                            _profile.ConnectAndSendMultiple(messages);
                            anySent = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.LogError(ex.Message, null);
                    }

                    // The loop waits a second when there was nothing to send or the send threw.
                    // After a successful batch it loops again at once.
                    if (!anySent)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // AllSent runs on the send task's thread. An item enqueued during the send
                        // keeps the event from being raised.
                        if (_emailQueue.Count == 0)
                        {
                            AllSent?.Invoke(this, new EventArgs());
                        }
                    }

                    // The list is also cleared after a failed send, so that batch is not tried
                    // again.
                    messages.Clear();
                }
            }
            
            else
            {
                Trace.LogError("Cannot send e-mail(s) because SMTP profile (SRServer_SMTP) is not set correctly!", null);
            }

        }

        /// <summary>
        /// Items the builder yields before throwing stay queued, and the exception is only logged.
        /// </summary>
        public void EnqueueMail(IEmailItemBuilder emailItemBuilder)
        {
            try
            {
                var emails = emailItemBuilder.BuildEmails();
                if (emails != null)
                {
                    foreach (var email in emails)
                    {
                        _emailQueue.Enqueue(email);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
        }

        public event EventHandler AllSent;
    }
}
