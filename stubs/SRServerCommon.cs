// Replacements of the SR server common library: the service base, preconditions, the licence manager, mail delivery
// helpers and settings. EventLogger stands in for the Windows event log and writes to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using SEESRServerCommon.Server.Helpers;
using SpeechExec.Analytics;
using SpExec.Common.Profiles.Delivery;
using SpExec.Core.Email.Profiles;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Common.SystemSettings;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Enterprise.LicenseClient;

namespace SEESRServerCommon.Logging
{
    public class EventLogger
    {
        public void WriteError(string message) => Console.Error.WriteLine("EventLog error: " + message);
    }
}

namespace SEESRServerCommon.Server.Exceptions
{
    public class PreconditionFailedException : Exception
    {
        public PreconditionFailedException()
            : base("A blocking precondition of the SR service failed; see the event log.")
        {
        }
    }
}

namespace SEESRServerCommon.Server
{
    public abstract class SRServerMainBase
    {
        private readonly uint _waitLoopTimeMilliseconds;
        protected readonly CancellationTokenSource m_serviceStoptokenSource = new CancellationTokenSource();
        protected readonly ManualResetEvent m_isWorkerThreadStopped = new ManualResetEvent(false);

        protected SRServerMainBase(uint waitLoopTimeMilliseconds)
        {
            _waitLoopTimeMilliseconds = waitLoopTimeMilliseconds;
        }

        public void Start()
        {
            Trace.LogEnter(nameof(SRServerMainBase), nameof(Start));
            StartService();
        }

        /// <summary>Cancels the worker and waits until it has deinitialized.</summary>
        public void Stop()
        {
            Trace.LogEnter(nameof(SRServerMainBase), nameof(Stop));
            m_serviceStoptokenSource.Cancel();
            m_isWorkerThreadStopped.WaitOne();
        }

        protected abstract void StartService();

        protected abstract void DeinitializeSteps();

        protected void waitLoop() => m_serviceStoptokenSource.Token.WaitHandle.WaitOne((int)_waitLoopTimeMilliseconds);

        protected void RunDeinitialize()
        {
            try
            {
                DeinitializeSteps();
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
            finally
            {
                m_isWorkerThreadStopped.Set();
            }
        }

        protected void InitializeTelemetryAndTrackStartEvent(params (string, string)[] properties) => SEETelemetry.TrackEvent("ServiceStarted", properties);
    }
}

namespace SEESRServerCommon.Server.Settings
{
    public enum SRServiceRestartMode
    {
        Never,
        ByMinutesSinceServiceStart
    }

    /// <summary>AdminEmails (addresses split by ; or ,) and CommunicationLanguageCode from the registry.</summary>
    public class MailRegistrySettings
    {
        public static MailRegistrySettings Instance { get; } = new MailRegistrySettings();

        public string AdminEmails { get; private set; }

        public string CommunicationLanguageCode { get; private set; }

        public bool Read()
        {
            lock (CommonRegistrySettings.RegistryLock)
            using (var key = Registry.LocalMachine.OpenSubKey(CommonRegistrySettings.RegistryKeyPath))
            {
                AdminEmails = key?.GetValue("AdminEmails") as string;
                CommunicationLanguageCode = key?.GetValue("CommunicationLanguageCode") as string;
                return key != null;
            }
        }
    }
}

namespace SEESRServerCommon.Server.Licensing
{
    public class SRServiceLicenseManager
    {
        private readonly LicenseClient _client = new LicenseClient();
        private readonly LicenseClient.LicenseId _licenseId;

        public SRServiceLicenseManager(LicenseClient.LicenseId licenseId)
        {
            _licenseId = licenseId;
        }

        /// <summary>Raised with the reason when the licence fails while the service runs.</summary>
        public event EventHandler<string> LicenseError;

        public void RequestLicense() => _client.RequestLicense(_licenseId,
            UserSettingsController.I.GetStringItem(SettingIDs.Enterprise_LicenseServerName).Value,
            UserSettingsController.I.GetIntItem(SettingIDs.Enterprise_LicenseServerPort).IntValue);

        public void FreeLicense() => _client.FreeLicense(_licenseId);

        public void ReportLicenseError(string reason)
        {
            Trace.LogUsage("Licence error: " + reason);
            LicenseError?.Invoke(this, reason);
        }
    }
}

namespace SEESRServerCommon.Server.Helpers
{
    public enum PreconditionStatus
    {
        Ok,
        Blocking
    }

    public class SRServerPrecondition
    {
        public SRServerPrecondition(string rule, PreconditionStatus status, Exception exception)
        {
            Rule = rule;
            Status = status;
            Exception = exception;
        }

        public string Rule { get; }

        public PreconditionStatus Status { get; }

        public Exception Exception { get; }

        public override string ToString() => $"{Rule}: {Status}" + (Exception == null ? "" : $" ({Exception.Message})");
    }

    public class PreconditionsHelper
    {
        /// <summary>Runs the checks in their order and stops at the first blocking one, which goes to the event log.</summary>
        public bool CheckBlockingPreconditions(SEESRServerCommon.Logging.EventLogger eventLogger, Func<SRServerPrecondition>[] preconditions)
        {
            foreach (var precondition in preconditions)
            {
                var result = precondition();
                Trace.LogUsage("Blocking precondition: " + result);
                if (result.Status == PreconditionStatus.Blocking)
                {
                    eventLogger.WriteError("Blocking precondition failed: " + result);
                    return false;
                }
            }
            return true;
        }

        public List<SRServerPrecondition> CheckNonBlockingPreconditions(Action<List<SRServerPrecondition>>[] preconditions)
        {
            var results = new List<SRServerPrecondition>();
            foreach (var precondition in preconditions)
            {
                precondition(results);
            }
            results.ForEach(r => Trace.LogUsage("Non-blocking precondition: " + r));
            return results;
        }
    }

    public class CommonPreconditions
    {
        private readonly Licensing.SRServiceLicenseManager _licenseManager;

        public CommonPreconditions(Licensing.SRServiceLicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
        }

        public static void AddStep(List<SRServerPrecondition> prereqs, string rule, PreconditionStatus status, Exception exception) =>
            prereqs.Add(new SRServerPrecondition(rule, status, exception));

        private static PreconditionStatus StatusOf(bool ok) => ok ? PreconditionStatus.Ok : PreconditionStatus.Blocking;

        public SRServerPrecondition CheckSRServerInputFolderValidity(SettingIDs folderSetting)
        {
            var folder = UserSettingsController.I.GetStringItem(folderSetting).Value;
            return new SRServerPrecondition($"Check that the input folder '{folder}' exists and is writable",
                StatusOf(InputFolderValidator.CheckInputFolderValidity(folder)), null);
        }

        public SRServerPrecondition ValidateLicenseServerSettings()
        {
            var server = UserSettingsController.I.GetStringItem(SettingIDs.Enterprise_LicenseServerName).Value;
            var port = UserSettingsController.I.GetIntItem(SettingIDs.Enterprise_LicenseServerPort).IntValue;
            return new SRServerPrecondition($"Check the licence server settings '{server}:{port}'",
                StatusOf(!string.IsNullOrWhiteSpace(server) && port > 0 && port <= 65535), null);
        }

        public SRServerPrecondition RequestSRServiceLicense()
        {
            const string rule = "Request the SR service licence from the licence server";
            try
            {
                _licenseManager.RequestLicense();
            }
            catch (Exception e)
            {
                return new SRServerPrecondition(rule, PreconditionStatus.Blocking, e);
            }
            return new SRServerPrecondition(rule, PreconditionStatus.Ok, null);
        }

        public void CheckDictationPropertyDefinitions(string[] propertyNames, List<SRServerPrecondition> prereqs)
        {
            var control = new DictationPropertyControl();
            try
            {
                control.InitializeWithMasterDataPropertiesInjected(Path.Combine(CommonRegistrySettings.CommonInstance.SEERoot,
                    "DictationProperties", "PSP.SpeechExec.DictationPropConfiguration.xml"));
            }
            catch (Exception e)
            {
                AddStep(prereqs, "Read the dictation property definitions", PreconditionStatus.Blocking, e);
                return;
            }
            foreach (var name in propertyNames)
            {
                AddStep(prereqs, $"Check that the dictation property '{name}' is defined", StatusOf(control.PropertyNames.Contains(name)), null);
            }
        }
    }

    public class DeliveryHelper
    {
        public SmtpProfile LoadSmtpProfile()
        {
            var profile = UserSettingsController.I.GetProfileColl(SettingIDs.WL_EMailProfiles)?["SRServer_SMTP"] as SmtpProfile;
            if (profile == null)
            {
                Trace.LogError("The e-mail profile SRServer_SMTP is not in the settings.", null);
            }
            return profile;
        }

        /// <summary>Connects to the profile's server and waits for its greeting.</summary>
        public void TestConnection(EMailProfileBase profile)
        {
            using (var client = new TcpClient(profile.Server, profile.Port) { ReceiveTimeout = 10000 })
            using (var reader = new StreamReader(client.GetStream()))
            {
                var greeting = reader.ReadLine();
                if (greeting == null || !greeting.StartsWith("220"))
                {
                    throw new IOException($"The SMTP server {profile.Server}:{profile.Port} did not greet: {greeting}");
                }
            }
        }
    }
}
