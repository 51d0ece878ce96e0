/*
 * Tests the service's main work end to end: RunningService runs the server in the test process,
 * and TestEnvironment supplies the settings, registry values and dictation files. Each test then
 * checks dictation properties, result files and env.Log. Result polls a dictation's properties
 * until SRServerRecognitionResultCode appears and returns its value, so tests compare plain code
 * strings such as "0", "2", "3" and "4". Tests change settings and call env.Save before starting a
 * RunningService, and they start a new one to see a changed setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using SEEDNSSrServerImpl.Conversion;
using Xunit;
using Zentevik.GALNENIA.SpeechExec.Recognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Data;
using Zentevik.GALNENIA.SpeechExec.Recognition.Dragon;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;

namespace SEEDNSSrServerImpl.Tests
{
    public class MainWorkTests
    {
        /// <summary>
        /// The properties are read again after the wait succeeds, because the first read happens
        /// inside the condition; "none" is returned when the wait runs out, and it never equals a
        /// real code, so a missing result fails the comparing assertion.
        /// </summary>
        internal static string Result(string audioPath) =>
            TestEnvironment.WaitUntil(() => TestEnvironment.Properties(audioPath).ContainsKey("SRServerRecognitionResultCode"))
                ? TestEnvironment.Properties(audioPath)["SRServerRecognitionResultCode"] : "none";

        [Fact]
        public void StartThreadWorkInitializesEveryComponentAndLoopsUntilStopped()
        {
            using (var env = new TestEnvironment())
            using (var service = new RunningService())
            {
                // The worker must still be running after a short wait; a completed task would mean
                // the main loop ended on its own.
                Assert.False(TestEnvironment.WaitUntil(() => service.Worker.IsCompleted, 1));
                // Every step must be logged, and in exactly this order. Sorting the found
                // positions leaves the array unchanged only when each step was logged after the
                // one before it, as with positions 5, 40, 90.
                var steps = new[] { "InitializeQueueManager", "InitializeTemplates", "InitializeMailManager", "InitializeConverterManager",
                    "InitializeRecognitionResultManagers", "InitializeFolderWatcherManager", "InitializeLicenseErrorHandler",
                    "DictationPropertyUpdater.Initialize", "TelemetrySender.Initialize", "InitializeDragonProfileCloser" };
                var positions = steps.Select(s => env.Log.IndexOf(s)).ToArray();
                // A step missing from the log gives -1 and fails here, before the order check.
                Assert.DoesNotContain(-1, positions);
                Assert.Equal(positions.OrderBy(p => p), positions);
                Assert.Contains("SR queue folder path: " + env.InputFolder, env.Log);
            }
        }

        [Fact]
        public void ProfileFolderIsTheFirstRoamingDirectoryOrTheCustomPath()
        {
            using (var env = new TestEnvironment())
            {
                // DragonRoamingDirectories is a semicolon-separated list, and only its first
                // entry, env.Root, becomes the profile folder; with that folder the validity check
                // is expected to succeed.
                env.SetRegistry("DragonRoamingDirectories", env.Root + ";/elsewhere");
                using (var service = new RunningService())
                {
                    Assert.Equal(env.Root, service.Field<QueueManager>("m_Q").DragonProfileFolderPath);
                    Assert.Contains("validity completed with SUCCESS", env.Log);
                }
                // With no roaming directories and the custom path switched on, the custom path is
                // taken as given and also set on DragonWrapper's static options; for /missing the
                // validity check is expected to report FAILURE.
                env.SetRegistry("DragonRoamingDirectories", "");
                env.Settings["SR_Server_Dragon_UseCustomDragonProfileFolderPath"] = "true";
                env.Settings["SR_Server_Dragon_CustomDragonProfileFolderPath"] = "/missing";
                env.Save();
                using (var service = new RunningService())
                {
                    Assert.Equal("/missing", service.Field<QueueManager>("m_Q").DragonProfileFolderPath);
                    Assert.Equal("/missing", DragonWrapper.CustomDragonProfilePathOptions.CustomDragonProfileFolderPath);
                    Assert.Contains("validity completed with FAILURE", env.Log);
                }
            }
        }

        [Fact]
        public void TemplatesComeFromTheSettings()
        {
            using (var env = new TestEnvironment())
            {
                // Builds a DSTemplates with two rows (Author, TemplatePath), serializes it with
                // BinaryFormatter and stores it as Base64 in Rules_UserTemplates, which the
                // service decodes when it starts.
                var templates = new DSTemplates();
                templates.SrTemplate.Rows.Add("DEMO", "/templates/letter.dot");
                templates.SrTemplate.Rows.Add("JOHN", "/templates/report.dot");
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, templates);
                    env.Settings["Rules_UserTemplates"] = Convert.ToBase64String(stream.ToArray());
                }
                env.Settings["Rules_EnableTemplates"] = "true";
                env.Settings["Rules_DefaultTemplatePath"] = "/templates/default.dot";
                env.Save();
                using (new RunningService())
                {
                    Assert.True(TemplateManager.I.IsTemplateInUse);
                    Assert.Equal("/templates/default.dot", TemplateManager.I.DefaultTemplatePath);
                    // Row order is kept: the JOHN row, added second, is Rows[1].
                    Assert.Equal("/templates/report.dot", TemplateManager.I.Templates.Rows[1]["TemplatePath"]);
                    Assert.Equal(2, TemplateManager.I.Templates.Rows.Count);
                }
                // Text that is not Base64 must be logged as a deserialization error and must leave
                // the template table empty.
                env.Settings["Rules_UserTemplates"] = "not base64!";
                env.Save();
                using (new RunningService())
                {
                    Assert.Contains("Error when deserializing templates", env.Log);
                    Assert.Empty(TemplateManager.I.Templates.Rows);
                }
                // This is a valid BinaryFormatter stream of another type. Created staying at 0
                // shows that the service never ran that type's deserialization constructor, so the
                // payload was refused before any object was built, and the templates stay empty.
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, new OtherThanTemplates());
                    env.Settings["Rules_UserTemplates"] = Convert.ToBase64String(stream.ToArray());
                }
                env.Save();
                using (new RunningService())
                {
                    Assert.Equal(0, OtherThanTemplates.Created);
                    Assert.Empty(TemplateManager.I.Templates.Rows);
                }
            }
        }

        /// <summary>
        /// A serializable type whose deserialization constructor counts its calls; GetObjectData
        /// writes nothing, so the stream carries little more than the type itself.
        /// </summary>
        [Serializable]
        private sealed class OtherThanTemplates : System.Runtime.Serialization.ISerializable
        {
            /// <summary>
            /// Static, so a count made by the service is seen by the test, since both run in one
            /// process.
            /// </summary>
            public static int Created;

            public OtherThanTemplates()
            {
            }

            private OtherThanTemplates(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                Created++;
            }

            public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
            }
        }

        [Fact]
        public void DictationsInTheWatchedFoldersAreRecognizedAndTracked()
        {
            using (var env = TestEnvironment.WithEngine())
            {
                // With one watched subfolder level, sub is watched but sub/deeper is not, so third
                // never gets a result code.
                env.Settings["SR_QueueForEnterpriseWatchedSubfolderLevels"] = "1";
                env.Save();
                // first is added before the service starts, which shows that dictations already
                // waiting are picked up too.
                var first = env.AddDictation("first", 16000);
                Directory.CreateDirectory(Path.Combine(env.InputFolder, "sub", "deeper"));
                using (new RunningService())
                {
                    var second = env.AddDictation("sub/second", 8000);
                    var deep = env.AddDictation("sub/deeper/third", 8000);
                    Assert.Equal("0", Result(first));
                    Assert.Equal("0", Result(second));
                    // The result text reports samples, seconds and rate: 16000 samples at 16000 Hz
                    // is 1.00 s, and 8000 samples is 0.50 s.
                    Assert.Equal("16000 samples, 1.00 s of audio at 16000 Hz", TestEnvironment.Properties(first)["SRServerRecognitionResultText"]);
                    // The result of second is also written to a .txt file beside its audio.
                    Assert.Equal("8000 samples, 0.50 s of audio at 16000 Hz", File.ReadAllText(Path.ChangeExtension(second, ".txt")));
                    Assert.False(TestEnvironment.Properties(deep).ContainsKey("SRServerRecognitionResultCode"));
                    // Only first and second are recognized, so exactly two SRJobFinished lines
                    // must be tracked.
                    Assert.Equal(2, env.Log.Split('\n').Count(l => l.Contains("tracked: SRJobFinished SRJobType=Dragon, RejectionCode=None")));
                }
                // Checked after the service is disposed, because the flush is expected when the
                // service stops.
                Assert.Contains("Telemetry flushed", env.Log);
            }
        }

        [Fact]
        public void TelemetryStartEventCarriesTheDragonEditionAndVersion()
        {
            using (var env = TestEnvironment.WithEngine())
            {
                // Called with the engine set up by WithEngine and no service running; the edition
                // and version come from that engine.
                var arguments = SRSServerMain.GetTelemetryArguments();
                Assert.Equal("Professional", arguments.DragonNaturallySpeakingEdition);
                Assert.Equal("15.6", arguments.DragonNaturallySpeakingVersion);
            }
        }

        [Fact]
        public void DssDictationIsConvertedThenRecognized()
        {
            using (var env = TestEnvironment.WithEngine())
            using (var service = new RunningService())
            {
                // A .dss dictation must first be converted and then recognized, ending with code 0
                // and a .txt result.
                var dss = env.AddDictation("converted", 4000, ".dss");
                Assert.Equal("0", Result(dss));
                Assert.Contains("4000 samples", File.ReadAllText(Path.ChangeExtension(dss, ".txt")));
                // Reads the converter's private _prevProgress, which must have reached 100 once
                // the conversion is done.
                Assert.Equal(100, RunningService.Get(service.Field<ConverterManager>("_converterManager"), "_prevProgress"));

                // A folder named broken.wav sits where the converted file of broken.dss would be
                // written, so that dictation is expected to end with code 4.
                Directory.CreateDirectory(Path.Combine(env.InputFolder, "broken.wav"));
                var broken = env.AddDictation("broken", 4000, ".dss");
                Assert.Equal("4", Result(broken));
            }
        }

        [Fact]
        public void EncryptedDictationNeedsItsAuthorsPassword()
        {
            using (var env = TestEnvironment.WithEngine())
            {
                // An EncryptionPassword element for author DEMO is added to the saved environment;
                // an encrypted dictation whose author has no password gets code 3.
                env.Extra.Add(new System.Xml.Linq.XElement("EncryptionPassword", new System.Xml.Linq.XAttribute("author", "DEMO"), "secret"));
                env.Save();
                using (new RunningService())
                {
                    // secured passes no author, so it relies on AddDictation's default author
                    // matching the DEMO password.
                    Assert.Equal("0", Result(env.AddDictation("secured", 800, encrypted: true)));
                    Assert.Equal("3", Result(env.AddDictation("unknown", 800, author: "JOHN", encrypted: true)));
                }
            }
        }

        [Fact]
        public void NoSpeechIsRetriedAsTheSettingsAllowThenRejected()
        {
            using (var env = TestEnvironment.WithEngine())
            {
                // With automatic retry on and a maximum of 2, a no-speech dictation is tried again
                // twice, the last retry being logged as "retry 2 of 2", and it is then rejected
                // with code 2; no third retry may appear.
                env.Settings["SR_QueueAutoRetryNospeechIdxEnabled"] = "true";
                env.Settings["SR_QueueAutoRetryNospeechIdxMaxRetryCount"] = "2";
                env.Save();
                using (new RunningService())
                {
                    Assert.Equal("2", Result(env.AddDictation("silent", 0)));
                    Assert.Contains("retry 2 of 2", env.Log);
                    Assert.DoesNotContain("retry 3", env.Log);
                }
            }
        }
    }
}
