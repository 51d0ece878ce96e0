// Plain stand-in of the SDK's recognition queue (the real one is not rebuilt): it takes dictations from the folder
// watcher, asks its handlers for test dictations, encryption passwords, conversion and requeue settings, hands the
// audio to the engine stand-in and reports each item as recognized or rejected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SpeechExec.Recognition.Common.Enums;
using Zentevik.GALNENIA.SpeechExec.Common;
using Zentevik.GALNENIA.SpeechExec.Common.Audio.SupportedFormats;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Recognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Data;
using Zentevik.GALNENIA.SpeechExec.Recognition.Helpers;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Helpers;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Shared;

namespace SpeechExec.Recognition.Common.Enums
{
    public enum RejectionCode
    {
        None = 0,
        SRSTestEmailDictation = 1,
        NoSpeech = 2,
        NoEncryptionPassword = 3,
        ConversionFailed = 4,
        RecognitionError = 5
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces
{
    public delegate void OfflineConversionStartHandler(string dictationFilePath, WAVEFORMATEX targetFormat, TemplatedVoidDelegate<Exception> errorCallback);

    public interface IDeinitializableComponent
    {
        void Deinitialize();
    }

    public interface ISRQueueManagerStatus
    {
        bool IsQueueRunning { get; }

        int ActiveCount { get; }
    }

    public interface ISRQueueManagerController
    {
        void AddDictation(string dictationPath);

        void PingDragon();

        void Start();
    }

    public interface ISRQueueManagerConversion
    {
        event OfflineConversionStartHandler OfflineConversionStart;

        void ConversionFailed(Exception exception);

        void ConversionFinished();
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Helpers
{
    public class AutoRequeueSettingData
    {
        public bool IsEnabled { get; set; }

        public int MaxRetryCount { get; set; }
    }

    public class IsSrTestEmailEventArgs : EventArgs
    {
        public string DictationName { get; set; }

        public bool IsSrServerTestEmailDictation { get; set; }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition
{
    public class RecognitionItemInformation
    {
        public string OriginalDictationPath { get; set; }

        public RejectionCode RejectionCode { get; set; }

        public string RejectionReason { get; set; }

        public string RecognizedText { get; set; }

        public int RetryCount { get; set; }

        public override string ToString() => $"{OriginalDictationPath} ({RejectionCode}: {RejectionReason})";
    }

    public class QueueItemRejectedEventArgs : EventArgs
    {
        public RecognitionItemInformation RecognitionItemInformation { get; set; }

        public override string ToString() => $"Rejected: {RecognitionItemInformation}";
    }

    public class QueueItemRecognizedEventArgs : EventArgs
    {
        public RecognitionItemInformation RecognitionItemInformation { get; set; }
    }

    public class TemplateManager
    {
        public static TemplateManager I { get; } = new TemplateManager();

        public bool IsTemplateInUse { get; set; }

        public string DefaultTemplatePath { get; set; }

        public DSTemplates.SrTemplateDataTable Templates { get; set; }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition
{
    public class QueueManager : ISRQueueManagerController, ISRQueueManagerStatus, ISRQueueManagerConversion
    {
        private readonly List<RecognitionItemInformation> _pending = new List<RecognitionItemInformation>();
        private readonly ManualResetEvent _conversionDone = new ManualResetEvent(false);
        private Exception _conversionError;
        private volatile bool _stopRequested;

        public DictationPropertyControl DictPropControl { get; set; }

        public string DragonProfileFolderPath { get; set; }

        public bool IsQueueRunning { get; private set; }

        public RecognitionItemInformation CurrentItemRecognitionInfo { get; private set; }

        public int ActiveCount
        {
            get
            {
                lock (_pending)
                {
                    return _pending.Count + (CurrentItemRecognitionInfo == null ? 0 : 1);
                }
            }
        }

        public event EventHandler<QueueItemRejectedEventArgs> QueueItemRejected;
        public event EventHandler<QueueItemRecognizedEventArgs> QueueItemRecognized;
        public event Action<IsSrTestEmailEventArgs> ValidateSrServerTestEmailDictation;
        public event Func<IDictationProperty, string> GetEncryptionPassword;
        public event Func<AutoRequeueSettingData> GetAutomaticRequeueSettings;
        public event OfflineConversionStartHandler OfflineConversionStart;
        public event Action QueueStopped;

        public void AddDictation(string dictationPath)
        {
            lock (_pending)
            {
                if (!_pending.Any(i => i.OriginalDictationPath == dictationPath) && CurrentItemRecognitionInfo?.OriginalDictationPath != dictationPath)
                {
                    _pending.Add(new RecognitionItemInformation { OriginalDictationPath = dictationPath });
                }
            }
        }

        public void PingDragon() => SingletonManager.DragonWrapper.InitializeEngine();

        /// <summary>Starts a worker for the pending items unless one runs.</summary>
        public void Start()
        {
            lock (_pending)
            {
                if (IsQueueRunning || _pending.Count == 0)
                {
                    return;
                }
                IsQueueRunning = true;
                _stopRequested = false;
            }
            new Thread(Run) { Name = "SRQueue", IsBackground = true }.Start();
        }

        public void Stop() => _stopRequested = true;

        public void ConfirmAbortForSRServer()
        {
            Trace.Log("Queue aborted.");
            _stopRequested = true;
            _conversionDone.Set();
            QueueStopped?.Invoke();
        }

        public void DeInitialize()
        {
            lock (_pending)
            {
                _pending.Clear();
            }
        }

        public void ConversionFailed(Exception exception) => _conversionError = exception;

        public void ConversionFinished() => _conversionDone.Set();

        private void Run()
        {
            try
            {
                // The service's loop starts the queue without pinging the engine first.
                SingletonManager.DragonWrapper.InitializeEngine();
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
            while (!_stopRequested)
            {
                lock (_pending)
                {
                    if (_pending.Count == 0)
                    {
                        break;
                    }
                    CurrentItemRecognitionInfo = _pending[0];
                    _pending.RemoveAt(0);
                }
                try
                {
                    Process(CurrentItemRecognitionInfo);
                }
                catch (Exception e)
                {
                    Trace.LogError(e);
                    Reject(CurrentItemRecognitionInfo, RejectionCode.RecognitionError, e.Message);
                }
                CurrentItemRecognitionInfo = null;
            }
            IsQueueRunning = false;
            QueueStopped?.Invoke();
        }

        private void Process(RecognitionItemInformation item)
        {
            var testEmailArgs = new IsSrTestEmailEventArgs { DictationName = Path.GetFileNameWithoutExtension(item.OriginalDictationPath) };
            ValidateSrServerTestEmailDictation?.Invoke(testEmailArgs);
            if (testEmailArgs.IsSrServerTestEmailDictation)
            {
                Reject(item, RejectionCode.SRSTestEmailDictation, "SR server test e-mail dictation");
                return;
            }

            DictPropControl.GetDictationProperty(item.OriginalDictationPath, out var dictProp);
            if (dictProp.IsEncrypted && string.IsNullOrEmpty(GetEncryptionPassword?.Invoke(dictProp)))
            {
                Reject(item, RejectionCode.NoEncryptionPassword, $"No encryption password is set for the author '{dictProp.Author}'.");
                return;
            }

            string audioPath = item.OriginalDictationPath;
            if (!string.Equals(Path.GetExtension(audioPath), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                _conversionError = null;
                _conversionDone.Reset();
                OfflineConversionStart?.Invoke(audioPath, SupportedAudioFormats.PCM16kHzMono.WaveFormatEx, ConversionFailed);
                _conversionDone.WaitOne();
                if (_stopRequested)
                {
                    return;
                }
                if (_conversionError != null)
                {
                    Reject(item, RejectionCode.ConversionFailed, _conversionError.Message);
                    return;
                }
                audioPath = Path.ChangeExtension(audioPath, ".wav");
            }

            item.RecognizedText = SingletonManager.DragonWrapper.Recognize(dictProp.Author, DragonProfileFolderPath, audioPath);
            if (item.RecognizedText == null)
            {
                var requeue = GetAutomaticRequeueSettings?.Invoke();
                if (requeue != null && requeue.IsEnabled && item.RetryCount < requeue.MaxRetryCount)
                {
                    item.RetryCount++;
                    Trace.Log($"No speech in '{audioPath}': retry {item.RetryCount} of {requeue.MaxRetryCount}.");
                    lock (_pending)
                    {
                        _pending.Add(item);
                    }
                    return;
                }
                Reject(item, RejectionCode.NoSpeech, "The audio holds no speech.");
                return;
            }
            QueueItemRecognized?.Invoke(this, new QueueItemRecognizedEventArgs { RecognitionItemInformation = item });
        }

        private void Reject(RecognitionItemInformation item, RejectionCode code, string reason)
        {
            item.RejectionCode = code;
            item.RejectionReason = reason;
            QueueItemRejected?.Invoke(this, new QueueItemRejectedEventArgs { RecognitionItemInformation = item });
        }
    }
}
