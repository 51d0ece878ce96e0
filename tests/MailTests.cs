/*
 * Tests mail delivery against an in-process netDumbster SMTP server on a free loopback port,
 * either through the whole service started by RunningService or through a MailManager driven
 * directly. Smtp points the environment's SMTP profile and AdminEmails at that port before
 * building the server. StartMailManager queues its test mails before Start, so they are waiting
 * when the manager begins. Every check polls with TestEnvironment.WaitUntil on the server's
 * received count or on the text gathered in env.Log, since nothing the tests call returns when a
 * mail has gone out. Tests that drive a MailManager cancel their token before the using blocks
 * end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using netDumbster.smtp;
using SEEDNSSrServerImpl.Licensing;
using SEEDNSSrServerImpl.Mail;
using SEESRServerCommon.Server.Helpers;
using SEESRServerCommon.Server.Licensing;
using Xunit;

namespace SEEDNSSrServerImpl.Tests
{
    public class MailTests
    {
        /// <summary>
        /// The free port is taken first so that the profile written to the environment and the
        /// server agree on it; the two AdminEmails addresses are later expected as two separate
        /// recipients, in this order.
        /// </summary>
        private static SimpleSmtpServer Smtp(TestEnvironment env)
        {
            int port = NonBlockingPreconditionTests.FreePort();
            env.AddSmtpProfile(port);
            env.SetRegistry("AdminEmails", "admin@localhost; boss@localhost");
            return Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
        }

        /// <summary>
        /// Sets the batch size, hooks the AllSent handler and initializes with the token and a
        /// DeliveryHelper, then queues the given number of TestEmailItemBuilder items, and only
        /// then calls Start. With mails 0 the manager starts with nothing queued and the test
        /// queues its own items later.
        /// </summary>
        private static MailManager StartMailManager(CancellationToken token, int mails, int batchSize = 50, EventHandler allSent = null)
        {
            var manager = new MailManager { EmailSendBatchSize = batchSize };
            manager.AllSent += allSent;
            manager.Initialize(token, new DeliveryHelper());
            for (int i = 0; i < mails; i++)
            {
                manager.EnqueueMail(new TestEmailItemBuilder());
            }
            manager.Start();
            return manager;
        }

        [Fact]
        public void RejectedDictationIsMarkedAndMailedToTheAdministrators()
        {
            using (var env = TestEnvironment.WithEngine())
            using (var smtp = Smtp(env))
            using (new RunningService())
            {
                // The second argument is the number of samples, so 0 gives audio with no speech;
                // the state, result code 2, the reason text and the one mail below all come from
                // that rejection.
                var silent = env.AddDictation("silent", 0);
                Assert.True(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount == 1));
                var properties = TestEnvironment.Properties(silent);
                Assert.Equal("eDSRejectedBySpeechRecognition", properties["State"]);
                Assert.Equal("2", properties["SRServerRecognitionResultCode"]);
                Assert.Equal("The audio holds no speech.", properties["SRServerRecognitionResultText"]);
                var mail = smtp.ReceivedEmail[0];
                Assert.Equal(new[] { "admin@localhost", "boss@localhost" }, mail.ToAddresses.Select(a => a.Address));
                Assert.Contains("silent.wav", mail.Subject);
                // The body carries both the numeric code and its name, so code 2 shows as
                // NoSpeech.
                Assert.Contains("Rejection code: 2 (NoSpeech)", mail.MessageParts[0].BodyData);
                Assert.Contains("Reason: The audio holds no speech.", mail.MessageParts[0].BodyData);
            }
        }

        [Fact]
        public void TestDictationSendsTheTestMailAndRemovesItsFiles()
        {
            using (var env = TestEnvironment.WithEngine())
            using (var smtp = Smtp(env))
            {
                // A file that does not match SRSTestEmail_* is placed in the input folder
                // beforehand, to show that the cleanup removes only the test dictation's files.
                var other = Path.Combine(env.InputFolder, "other.txt");
                File.WriteAllText(other, "");
                using (new RunningService())
                {
                    // The SRSTestEmail_ prefix marks the dictation as the server test e-mail: it
                    // must produce exactly one mail and then have its files deleted from the input
                    // folder.
                    env.AddDictation("SRSTestEmail_1", 800);
                    Assert.True(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount == 1));
                    Assert.True(TestEnvironment.WaitUntil(() => !Directory.EnumerateFiles(env.InputFolder, "SRSTestEmail_*").Any()));
                }
                Assert.Equal("SR server test e-mail", smtp.ReceivedEmail[0].Subject);
                Assert.Contains("(SRSTestEmailDictation:", env.Log);
                Assert.True(File.Exists(other));
            }
        }

        [Fact]
        public void MailManagerSendsInBatchesAndRaisesAllSent()
        {
            using (var env = new TestEnvironment())
            using (var smtp = Smtp(env))
            using (var stop = new CancellationTokenSource())
            {
                int allSent = 0;
                // Three mails with a batch size of 2 must go out as a batch of 2 followed by a
                // batch of 1; AllSent is expected once, after the last batch, so the counter
                // reaching 1 means all three have been sent.
                StartMailManager(stop.Token, 3, 2, (sender, e) => allSent++);
                Assert.True(TestEnvironment.WaitUntil(() => allSent == 1));
                Assert.Equal(3, smtp.ReceivedEmailCount);
                // The log position of the 2-mail batch must come before that of the 1-mail batch,
                // which proves the order of the batches.
                Assert.True(env.Log.IndexOf("Sent 2 mail(s)") < env.Log.IndexOf("Sent 1 mail(s)"));
                // Cancels the token given to Initialize, so the manager is told to stop before the
                // using blocks dispose the token source and the SMTP server.
                stop.Cancel();
            }
        }

        [Fact]
        public void MailManagerWithoutProfileSendsNothingAndGoesOnAfterAFailedSend()
        {
            using (var env = new TestEnvironment())
            using (var stop = new CancellationTokenSource())
            {
                // AdminEmails is set but there is no SMTP profile yet, so the first manager can
                // only log that the profile is not set.
                env.SetRegistry("AdminEmails", "admin@localhost");
                StartMailManager(stop.Token, 1);
                Assert.True(TestEnvironment.WaitUntil(() => env.Log.Contains("SMTP profile (SRServer_SMTP) is not set correctly")));

                // The profile now names a free port with no server listening on it, so the second
                // manager's send fails and logs an error; logged marks where its output begins, so
                // that older log lines cannot satisfy the check.
                int port = NonBlockingPreconditionTests.FreePort();
                env.AddSmtpProfile(port);
                int logged = env.Log.Length;
                var manager = StartMailManager(stop.Token, 1);
                Assert.True(TestEnvironment.WaitUntil(() => env.Log.Substring(logged).Contains("[Error]")));
                // Only now does a server listen on that port; the next mail arriving proves that
                // the manager goes on after the failed send.
                using (var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build())
                {
                    manager.EnqueueMail(new TestEmailItemBuilder());
                    Assert.True(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount == 1));
                }
                stop.Cancel();
            }
        }

        /// <summary>
        /// Hands the manager a fixed set of items exactly as given, null entries included, so that
        /// a test can place a bad item between good ones.
        /// </summary>
        private sealed class ItemsBuilder : IEmailItemBuilder
        {
            private readonly EmailItem[] _items;

            public ItemsBuilder(params EmailItem[] items) => _items = items;

            public System.Collections.Generic.IEnumerable<EmailItem> BuildEmails() => _items;
        }

        [Fact]
        public void MailManagerGoesOnPastAFailingItemAndATestMailWithoutProfile()
        {
            using (var env = new TestEnvironment())
            using (var smtp = Smtp(env))
            using (var stop = new CancellationTokenSource())
            {
                // Starts with nothing queued. The builder below yields a good mail, a null and the
                // same mail again, and two received mails show that the null was passed over
                // without stopping the rest.
                var manager = StartMailManager(stop.Token, 0);
                var mail = new EmailItem { To = "admin@localhost", Subject = "s", Body = "b" };
                manager.EnqueueMail(new ItemsBuilder(mail, null, mail));
                Assert.True(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount == 2));

                // Clearing Extra and saving removes the SMTP profile that Smtp wrote, so
                // SendTestEmail is expected to fail and log "Cannot send test email".
                env.Extra.Clear();
                env.Save();
                manager.SendTestEmail();
                Assert.True(TestEnvironment.WaitUntil(() => env.Log.Contains("Cannot send test email")));
                // A later mail must still arrive, making three in all, which shows that the failed
                // test mail did not stop the manager.
                manager.EnqueueMail(new ItemsBuilder(mail));
                Assert.True(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount == 3));
                stop.Cancel();
            }
        }

        [Fact]
        public void LicenceErrorIsMailedUntilTheHandlerIsDeinitialized()
        {
            using (var env = new TestEnvironment())
            using (var smtp = Smtp(env))
            using (var service = new RunningService())
            {
                // Reads the service's private _licenseManager through RunningService.Field, so the
                // test can report a licence error directly.
                var licenseManager = service.Field<SRServiceLicenseManager>("_licenseManager");
                licenseManager.ReportLicenseError("the licence has expired");
                Assert.True(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount == 1));
                Assert.Equal("SR server licence error", smtp.ReceivedEmail[0].Subject);
                Assert.Contains("the licence has expired", smtp.ReceivedEmail[0].MessageParts[0].BodyData);

                // After the handler is deinitialized, a further report must produce no mail: this
                // WaitUntil is expected to give up and return false, because the count stays at
                // one.
                service.Field<LicenseErrorHandler>("_licenseErrorHandler").Deinitialize();
                licenseManager.ReportLicenseError("again");
                Assert.False(TestEnvironment.WaitUntil(() => smtp.ReceivedEmailCount > 1, 3));
            }
        }
    }
}
