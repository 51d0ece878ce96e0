// Plain stand-ins of outside services: the SDK's recognition result housekeeping, the telemetry service (events go to
// the trace) and the enterprise licence server client, which refuses every licence.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Backup
{
    public class RecognitionResultBackupManager : IDeinitializableComponent
    {
        public void Deinitialize() => Trace.Log("Recognition result backup manager deinitialized.");
    }

    public class RecognitionResultCleanupManager : IDeinitializableComponent
    {
        public void Deinitialize() => Trace.Log("Recognition result cleanup manager deinitialized.");
    }

    public static class RecognitionResultManagerFactory
    {
        public static (RecognitionResultBackupManager BackupManager, RecognitionResultCleanupManager CleanupManager)
            CreateAndInitRecognitionResultMangers(QueueManager queueManager) =>
            (new RecognitionResultBackupManager(), new RecognitionResultCleanupManager());
    }
}

namespace SpeechExec.Analytics
{
    public class SEETelemetryArguments
    {
        public string DragonNaturallySpeakingEdition { get; set; }

        public string DragonNaturallySpeakingVersion { get; set; }
    }

    /// <summary>Keeps the tracked events until they are flushed to the trace.</summary>
    public static class SEETelemetry
    {
        private static readonly ConcurrentQueue<string> _pending = new ConcurrentQueue<string>();

        public static void TrackEvent(string name, params (string Key, string Value)[] properties)
        {
            var line = name + " " + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            _pending.Enqueue(line);
            Trace.Log("Telemetry event tracked: " + line);
        }

        public static void FlushTelemetryInTaskSafe()
        {
            try
            {
                Task.Run(() =>
                {
                    int count = 0;
                    while (_pending.TryDequeue(out var line))
                    {
                        count++;
                    }
                    Trace.Log($"Telemetry flushed: {count} event(s).");
                }).Wait(5000);
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Enterprise.LicenseClient
{
    /// <summary>The licence server is not rebuilt: every request is refused.</summary>
    public class LicenseClient
    {
        public enum LicenseId
        {
            SRSAutomatedSrService
        }

        public void RequestLicense(LicenseId licenseId, string server, int port) =>
            throw new UnauthorizedAccessException($"The licence server {server}:{port} refused the licence {licenseId}.");

        public void FreeLicense(LicenseId licenseId) => Trace.LogUsage($"Licence {licenseId} freed.");
    }
}
