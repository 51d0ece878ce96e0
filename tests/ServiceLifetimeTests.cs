/*
 * Tests the service's lifetime tasks: closing an idle Dragon profile, the timed service restart
 * through SvcRestarter.exe, and the shutdown sequence. Private fields are read and replaced
 * through RunningService.Get and Set, so a test moves the clock instead of waiting.
 * StartedMinutesAgo makes the service's start time two minutes in the past, and the closer's
 * _lastTimeQueueWasEmpty is moved back the same way. WithRestartAfter saves the restart mode and a
 * minute count into a new environment before any service is started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SEEDNSSrServerImpl.Dragon;
using Xunit;
using Zentevik.GALNENIA.SpeechExec.Recognition.Helpers;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;

namespace SEEDNSSrServerImpl.Tests
{
    public class ServiceLifetimeTests
    {
        /// <summary>
        /// The restarter is expected in a SvcRestart folder under the test output folder; the
        /// restart tests read its log there, and one test moves the executable away.
        /// </summary>
        private static readonly string Restarter = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SvcRestart", "SvcRestarter.exe");

        /// <summary>
        /// Given to RunningService as a hook on the SRSServerMain; it replaces ServiceStartTime
        /// with a Lazy that gives UTC now minus two minutes, so a one-minute restart is already
        /// due.
        /// </summary>
        private static void StartedMinutesAgo(SRSServerMain server) =>
            RunningService.Set(server, "ServiceStartTime", new Lazy<DateTime>(() => DateTime.UtcNow.AddMinutes(-2)));

        private static TestEnvironment WithRestartAfter(string minutes)
        {
            var env = new TestEnvironment();
            env.Settings["SR_Server_Dragon_AttemptServiceRestartMode"] = "ByMinutesSinceServiceStart";
            env.Settings["SR_Server_Dragon_AttemptServiceRestartAfterXMinutes"] = minutes;
            env.Save();
            return env;
        }

        [Fact]
        public void IdleProfileIsSavedAndClosedOnceTheMinutesHavePassed()
        {
            using (var env = TestEnvironment.WithEngine())
            {
                // Profiles close after 1 minute. Recognizing one dictation opens the DEMO profile,
                // and the two checks that follow must leave it open, because the queue has not
                // been empty that long.
                env.SetRegistry("CloseDragonProfilesAfterXMinutes", 1);
                SingletonManager.DragonWrapper.InitializeEngine();
                SingletonManager.DragonWrapper.Recognize("DEMO", "", env.AddDictation("open", 800));
                var closer = new DragonProfileCloser(new QueueManager());
                closer.Initialize();
                closer.CheckAndCloseProfileIfNeeded();
                closer.CheckAndCloseProfileIfNeeded();
                Assert.Equal("DEMO", SingletonManager.DragonWrapper.ActualDragonProfile);

                // Moving the last empty-queue time two minutes back passes the 1-minute limit, so
                // the next check must save and close the profile.
                RunningService.Set(closer, "_lastTimeQueueWasEmpty", DateTime.Now.AddMinutes(-2));
                closer.CheckAndCloseProfileIfNeeded();
                Assert.Null(SingletonManager.DragonWrapper.ActualDragonProfile);
                Assert.Contains("Dragon profile 'DEMO' saved and closed.", env.Log);
            }
        }

        [Fact]
        public void CloserDefaultsToThirtyMinutesAndNeverClosesAtZeroOrWithABusyQueue()
        {
            using (var env = new TestEnvironment())
            {
                var queue = new QueueManager();
                var closer = new DragonProfileCloser(queue);
                closer.Initialize();
                // With no registry value the limit is 30 minutes.
                Assert.Equal(30, RunningService.Get(closer, "_closeDragonProfilesAfterXMinutes"));
                // A check with an empty queue makes a close pending; once a dictation waits in the
                // queue, the next check clears it.
                closer.CheckAndCloseProfileIfNeeded();
                Assert.Equal(true, RunningService.Get(closer, "_isProfileClosePending"));
                queue.AddDictation("/waiting.wav");
                closer.CheckAndCloseProfileIfNeeded();
                Assert.Equal(false, RunningService.Get(closer, "_isProfileClosePending"));

                // 0 minutes means never: even with an empty queue, no close is made pending.
                env.SetRegistry("CloseDragonProfilesAfterXMinutes", 0);
                var never = new DragonProfileCloser(new QueueManager());
                never.Initialize();
                never.CheckAndCloseProfileIfNeeded();
                Assert.Equal(false, RunningService.Get(never, "_isProfileClosePending"));
            }
        }

        [Fact]
        public void ServiceStartsTheRestarterOnceWithItsProcessId()
        {
            var report = Path.Combine(Path.GetDirectoryName(Restarter), "SvcRestarter.log");
            // Deleting the old log first makes the log's existence a sign of this run; the
            // one-second sleep leaves time for a second start, which would add a second line and
            // fail the exact comparison below.
            File.Delete(report);
            using (var env = WithRestartAfter("1"))
            {
                using (new RunningService(StartedMinutesAgo))
                {
                    Assert.True(TestEnvironment.WaitUntil(() => File.Exists(report)));
                    Thread.Sleep(1000);
                }
                // The restarter writes the id it received after -p; matching the test's own
                // process id shows that the service passed its own id, since it runs in this
                // process.
                Assert.Equal($"SvcRestarter: restart of the service process {Process.GetCurrentProcess().Id} requested.", File.ReadAllText(report).Trim());
            }
        }

        [Fact]
        public void MissingRestarterIsLoggedAndMinutesBelowOneCountAsADay()
        {
            // 0 minutes counts as a day: for a service started two minutes ago, the restart is due
            // in 24:00 - 0:02 = 23:58.
            using (var env = WithRestartAfter("0"))
            {
                using (new RunningService(StartedMinutesAgo))
                {
                    Assert.True(TestEnvironment.WaitUntil(() => env.Log.Contains("Automatic service restart due in: 23:58")));
                }
                // With 1 minute the restart is due at once, but the executable has been moved
                // away, so the service must log a FileNotFoundException while the worker keeps
                // running.
                env.Settings["SR_Server_Dragon_AttemptServiceRestartAfterXMinutes"] = "1";
                env.Save();
                File.Move(Restarter, Restarter + ".away");
                try
                {
                    using (var service = new RunningService(StartedMinutesAgo))
                    {
                        Assert.True(TestEnvironment.WaitUntil(() => env.Log.Contains("System.IO.FileNotFoundException: SvcRestarter.exe file not found")));
                        Assert.False(service.Worker.IsCompleted);
                    }
                }
                finally
                {
                    // Puts the executable back even when an assertion fails, because the other
                    // restart test needs it.
                    File.Move(Restarter + ".away", Restarter);
                }
            }
        }

        [Fact]
        public void StopDeinitializesEverythingAndAbortsABusyQueue()
        {
            using (var env = TestEnvironment.WithEngine())
            using (var release = new ManualResetEvent(false))
            {
                // Not in a using block: the test calls Stop itself and times it.
                var service = new RunningService();
                var queue = service.Field<QueueManager>("m_Q");
                // The handler holds the queue for up to 30000 ms on release, which keeps busy in
                // progress when Stop is called.
                queue.ValidateSrServerTestEmailDictation += args => release.WaitOne(30000);
                env.AddDictation("busy", 800);
                Assert.True(TestEnvironment.WaitUntil(() => queue.CurrentItemRecognitionInfo != null));

                var stopwatch = Stopwatch.StartNew();
                service.Server.Stop();
                Assert.True(service.Worker.Wait(5000));
                // With the queue held, the whole stop, up to the worker's end, must take between
                // 14 and 20 s.
                Assert.InRange(stopwatch.Elapsed.TotalSeconds, 14, 20);
                // The handler is released only after the stop, so the queue was aborted while it
                // was still blocked.
                release.Set();
                // Each shutdown step must appear in the log; unlike the start test, their order is
                // not checked.
                foreach (var step in new[] { "Licence SRSAutomatedSrService freed.", "Folder manager deinitialized", "Queue aborted.",
                    "m_Q.QueueStopped event received!", "LicenseErrorHandler.Deinitialize", "DictationPropertyUpdater.Deinitialize",
                    "TelemetrySender.Deinitialize", "backup manager deinitialized", "Dragon pinger stopped.", "offline changes handler detached",
                    "Telemetry flushed" })
                {
                    Assert.Contains(step, env.Log);
                }
                // Reading these event fields gives null only when no handlers are left; the engine
                // must also be marked as not initialized.
                Assert.Null(RunningService.Get(queue, "QueueItemRejected"));
                Assert.Null(RunningService.Get(queue, "GetEncryptionPassword"));
                Assert.Equal(false, RunningService.Get(SingletonManager.DragonWrapper, "_isEngineInitialized"));
            }
        }
    }
}
