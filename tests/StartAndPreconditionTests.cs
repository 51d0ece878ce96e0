/*
 * Runs the server's startup checks and asserts the status each check reports for a given set of
 * settings, registry values and network conditions. Each test builds a TestEnvironment, changes
 * one condition between checks, calls Save or SetRegistry, and checks again. StartTests launches
 * the built executable and asserts on its exit code and console streams. BlockingPreconditionTests
 * picks one blocking check from the ordered list by its index. NonBlockingPreconditionTests runs
 * the whole non-blocking set and picks one result by a fragment of its rule text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using SEEDNSSrServerImpl.Helpers;
using SEESRServerCommon.Server.Helpers;
using SEESRServerCommon.Server.Licensing;
using Xunit;
using Zentevik.GALNENIA.SpeechExec.Enterprise.LicenseClient;

namespace SEEDNSSrServerImpl.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The environment sets a licence server of localhost:27000 and a writable input folder, so
        /// the first blocking checks pass and the run stops at the licence request.
        /// </summary>
        [Fact]
        public void StartChecksThePreconditionsAndEndsAtTheRefusedLicence()
        {
            using (new TestEnvironment())
            {
                // The service runs under mono as a separate process, because the test asserts on
                // its exit code and on what it writes to standard output and standard error.
                var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SEEDNSSrServerImpl.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(start))
                {
                    // Both streams are read to the end before WaitForExit, so ExitCode is only
                    // read once the process has ended.
                    var output = process.StandardOutput.ReadToEnd();
                    var errors = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    Assert.NotEqual(0, process.ExitCode);
                    Assert.Contains("exists and is writable: Ok", output);
                    Assert.Contains("Check the licence server settings 'localhost:27000': Ok", output);
                    Assert.Contains("refused the licence SRSAutomatedSrService", output);
                    // The licence is reported as freed even though it was refused, so cleanup also
                    // runs after a failed request.
                    Assert.Contains("Licence SRSAutomatedSrService freed.", output);
                    // The engine object check comes after the licence check, so its absence shows
                    // that the run stops at the first blocking failure.
                    Assert.DoesNotContain("Dragon engine object", output);
                    Assert.Contains("EventLog error: Blocking precondition failed: Request the SR service licence", errors);
                    Assert.Contains("PreconditionFailedException", errors);
                }
            }
        }
    }

    public class BlockingPreconditionTests
    {
        /// <summary>
        /// Builds a fresh preconditions object and licence manager on each call, so every check
        /// runs after the most recent Save or SetRegistry. Indexes used below: 0 input folder, 1
        /// licence server settings, 2 licence request, 3 engine object, 4 and 5 profile folder.
        /// </summary>
        private static SRServerPrecondition Check(int index) => new DragonPreconditions()
            .GetBlockingPreconditionFunctions(new SRServiceLicenseManager(LicenseClient.LicenseId.SRSAutomatedSrService))[index]();

        [Fact]
        public void InputFolderMustExistAndBeWritable()
        {
            using (var env = new TestEnvironment())
            {
                Assert.Equal(PreconditionStatus.Ok, Check(0).Status);
                env.Settings["SR_QueueForEnterpriseFolder"] = Path.Combine(env.Root, "missing");
                env.Save();
                Assert.Equal(PreconditionStatus.Blocking, Check(0).Status);
                // /proc exists but the folder can't be written to, so an existing folder alone
                // isn't enough to pass.
                env.Settings["SR_QueueForEnterpriseFolder"] = "/proc";
                env.Save();
                Assert.Equal(PreconditionStatus.Blocking, Check(0).Status);
            }
        }

        [Fact]
        public void LicenceServerNeedsANameAndAPortAndRefusesTheLicence()
        {
            using (var env = new TestEnvironment())
            {
                Assert.Equal(PreconditionStatus.Ok, Check(1).Status);
                // The licence request blocks even though the server settings pass, and its
                // exception message says the licence was refused.
                Assert.Equal(PreconditionStatus.Blocking, Check(2).Status);
                Assert.Contains("refused", Check(2).Exception.Message);
                // 70000 is above the highest TCP port, 65535, so the settings check blocks.
                env.Settings["Enterprise_LicenseServerPort"] = "70000";
                env.Save();
                Assert.Equal(PreconditionStatus.Blocking, Check(1).Status);
                env.Settings["Enterprise_LicenseServerPort"] = "27000";
                // A name made only of whitespace counts as missing.
                env.Settings["Enterprise_LicenseServerName"] = " ";
                env.Save();
                Assert.Equal(PreconditionStatus.Blocking, Check(1).Status);
            }
        }

        [Fact]
        public void EngineObjectNeedsAnInstalledEngine()
        {
            using (var env = new TestEnvironment())
            {
                // The registry key is cleared when the environment is built, so no engine product
                // is set and the check blocks until the product value is written.
                Assert.Equal(PreconditionStatus.Blocking, Check(3).Status);
                env.SetRegistry("DragonProduct", "Professional");
                Assert.Equal(PreconditionStatus.Ok, Check(3).Status);
            }
        }

        [Fact]
        public void Dmpe4EuInLocalModeNeedsAReachableCustomProfileFolder()
        {
            using (var env = new TestEnvironment())
            {
                // With product DMPE4 and the EU flag stored as a DWORD of 1, check 4 needs a
                // profile folder source.
                env.SetRegistry("DragonProduct", "DMPE4");
                env.SetRegistry("DragonIsEU", 1);
                Assert.Equal(PreconditionStatus.Blocking, Check(4).Status);

                env.Settings["SR_Server_Dragon_UseCustomDragonProfileFolderPath"] = "true";
                env.Settings["SR_Server_Dragon_CustomDragonProfileFolderPath"] = Path.Combine(env.Root, "missing");
                env.Save();
                // Check 4 only needs the custom folder option turned on, so a missing path still
                // passes it; check 5 then tests whether that path can be reached.
                Assert.Equal(PreconditionStatus.Ok, Check(4).Status);
                Assert.Equal(PreconditionStatus.Blocking, Check(5).Status);

                env.Settings["SR_Server_Dragon_CustomDragonProfileFolderPath"] = env.Root;
                env.Save();
                Assert.Equal(PreconditionStatus.Ok, Check(5).Status);

                env.Settings["SR_Server_Dragon_UseCustomDragonProfileFolderPath"] = "false";
                env.Save();
                // With the custom folder turned off, a roaming directories registry value also
                // satisfies check 4.
                env.SetRegistry("DragonRoamingDirectories", env.Root);
                Assert.Equal(PreconditionStatus.Ok, Check(4).Status);
            }
        }
    }

    public class NonBlockingPreconditionTests
    {
        /// <summary>
        /// Returns the status of the single result whose rule contains the fragment, or null when
        /// no rule matches; SingleOrDefault throws if more than one matches, so each fragment must
        /// be unique.
        /// </summary>
        private static PreconditionStatus? Check(string rulePart) => new PreconditionsHelper()
            .CheckNonBlockingPreconditions(new DragonPreconditions().GetNonBlockingPreconditionFunctions())
            .SingleOrDefault(r => r.Rule.Contains(rulePart))?.Status;

        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port, which is read from the
        /// endpoint before the listener is stopped.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SmtpProfileMustExistAndTheServerMustAnswer()
        {
            using (var env = new TestEnvironment())
            {
                Assert.Equal(PreconditionStatus.Blocking, Check("SRServer_SMTP"));
                // With no SMTP profile, the logon check produces no result at all.
                Assert.Null(Check("logon"));

                int port = FreePort();
                env.AddSmtpProfile(port);
                Assert.Equal(PreconditionStatus.Ok, Check("SRServer_SMTP"));
                // The profile now exists, but nothing is listening on its port, so the logon check
                // blocks.
                Assert.Equal(PreconditionStatus.Blocking, Check("logon"));

                // A netDumbster SMTP server on the same port answers the logon until it is
                // disposed at the end of the block.
                using (Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build())
                {
                    Assert.Equal(PreconditionStatus.Ok, Check("logon"));
                }
            }
        }

        [Fact]
        public void CustomPropertiesMustBeDefined()
        {
            using (var env = new TestEnvironment())
            {
                // The quotes in the fragment keep it from matching any other rule text.
                Assert.Equal(PreconditionStatus.Ok, Check("'SRServerRecognitionResultCode'"));
                var file = Path.Combine(env.Root, TestEnvironment.PropertyConfigurationFile);
                // Removes every line containing the shared prefix, which drops both the Code and
                // the Text property definitions.
                File.WriteAllLines(file, File.ReadAllLines(file).Where(l => !l.Contains("SRServerRecognitionResult")));
                Assert.Equal(PreconditionStatus.Blocking, Check("'SRServerRecognitionResultCode'"));
                Assert.Equal(PreconditionStatus.Blocking, Check("'SRServerRecognitionResultText'"));
            }
        }

        [Fact]
        public void AdminEmailsMustBeSet()
        {
            using (var env = new TestEnvironment())
            {
                // The registry key is cleared when the environment is built, so no admin address
                // is set at first.
                Assert.Equal(PreconditionStatus.Blocking, Check("mail registry"));
                env.SetRegistry("AdminEmails", "admin@localhost");
                Assert.Equal(PreconditionStatus.Ok, Check("mail registry"));
            }
        }
    }
}
