/*
 * Runs queued dictation conversions one at a time on a background task. The queue manager's
 * OfflineConversionStart event turns each request into ConvertParams and puts it on a concurrent
 * queue. Start launches a loop that polls that queue, runs each conversion on its own task and
 * waits for it before taking the next. Each conversion attaches to the file manager's progress
 * event, calls Convert, and always reports back through ConversionFinished; on error,
 * ConversionFailed is called first. The shared cancellation token ends the loop, stops the wait on
 * a running conversion and is turned into a cancel request inside the progress callback.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zentevik.GALNENIA.SpeechExec.Common;
using Zentevik.GALNENIA.SpeechExec.Common.Audio.SupportedFormats;
using Zentevik.GALNENIA.SpeechExec.Common.EventHandling;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.AudioPreprocessing.ErrorHandling;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
namespace SEEDNSSrServerImpl.Conversion
{
    public class ConverterManager
    {
        ISRQueueManagerConversion _queueManager;
        IDictationFileManager _dictFileMgr;
        CancellationToken _cancellationToken;
        /// <summary>
        /// Written by the event handler and read by the processing loop, which may run on different
        /// threads; ConcurrentQueue allows that without locks.
        /// </summary>
        ConcurrentQueue<ConvertParams> _converterQueue;
        /// <summary>
        /// Last progress percentage accepted by OnConversionProgress; reset to 0 at the start of
        /// each conversion.
        /// </summary>
        int _prevProgress;

        public ConverterManager(ISRQueueManagerConversion queueManager,
                                IDictationFileManager dictFileMgr,
                                CancellationToken cancellationToken)
        {
            _queueManager = queueManager;
            // Subscribing here queues requests as soon as the object exists, even before Start
            // runs the loop; they wait in the queue until then.
            _queueManager.OfflineConversionStart += _queueManager_OfflineConversionStart;
            _dictFileMgr = dictFileMgr;
            _cancellationToken = cancellationToken;
            _converterQueue = new ConcurrentQueue<ConvertParams>();
        }

        public Task Start()
        {
            // The returned task runs until the token is canceled; if the token is already canceled
            // when StartNew is called, the loop never starts.
            return Task.Factory.StartNew(() =>
            {
                ConvertDictations();
            }, _cancellationToken);
        }

        /// <summary>
        /// Counts only waiting conversions; the one currently running has already been dequeued.
        /// </summary>
        public int QueueLength()
        {
            return _converterQueue.Count;
        }

        private void EnqueueDictation(ConvertParams convertParams)
        {
            _converterQueue.Enqueue(convertParams);
        }

        /// <summary>
        /// Sends the output to the source file's own folder in CELP 8 kHz mono, with targetFormat
        /// as the custom wave format. An Empty format falls back to CELP 8 kHz mono through the
        /// ConvertParams getter. This handler only enqueues; the conversion runs later on the loop.
        /// </summary>
        private void _queueManager_OfflineConversionStart(string dictationFilePath, WAVEFORMATEX targetFormat, TemplatedVoidDelegate<Exception> unusedErrorCallback)
        {
            ConvertParams convertParams = new ConvertParams
            {
                ActualTargetWaveFormat = targetFormat,
                AudioFormat = enAudioFormat.eCELP8kHzMono,
                DestinationFolder = Path.GetDirectoryName(dictationFilePath),
                FileName = dictationFilePath
            };

            EnqueueDictation(convertParams);
        }

        private void ConvertDictations()
        {
            Trace.LogEnter("ConverterManager", "ConvertDictations");

            // Processing loop
            while (!_cancellationToken.IsCancellationRequested)
            {
                ConvertParams convertParams;
                if (!_converterQueue.TryDequeue(out convertParams))
                {
                    // With an empty queue the loop sleeps one second, so a new request can wait up
                    // to about a second to start, and cancellation is noticed within that time.
                    Thread.Sleep(1000);
                }
                else
                {
                    try
                    {
                        // Waiting here keeps conversions sequential, which they need because they
                        // share _prevProgress and the progress subscription. Wait with the token
                        // throws OperationCanceledException once cancellation is requested, even
                        // if the conversion task is still running.
                        StartConvertDictation(convertParams).Wait(_cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        Trace.Log("Operation has been canceled");
                    }
                    catch (Exception ex)
                    {
                        // Other failures, such as an AggregateException from the awaited task, are
                        // logged and the loop moves on to the next item.
                        Trace.LogError(ex);
                    }
                }
            }

            Trace.LogReturn("ConverterManager", "ConvertDictations");
        }

        private Task StartConvertDictation(ConvertParams convertParams)
        {
            return Task.Factory.StartNew(() =>
            {
                ConvertDictation(convertParams);
            }, _cancellationToken);
        }

        private void ConvertDictation(ConvertParams convertParams)
        {
            Trace.LogEnter("ConverterManager", "ConvertDictation", "{0}", convertParams);
            // Removing the handler first prevents it from being attached twice if an earlier
            // conversion left it subscribed.
            UnsubscribeConversionProgressEvent();
            try
            {
                Trace.Log("Converting '" + convertParams.FileName + "'.");
                _prevProgress = 0;
                _dictFileMgr.ConversionProgressEvent += OnConversionProgress;
                // Set before Convert so the file manager uses the requested wave format for this
                // file.
                _dictFileMgr.CustomAudioFormat = convertParams.ActualTargetWaveFormat;
                // NewFileName is passed by ref, so the name of the produced file is written back
                // into convertParams.
                _dictFileMgr.Convert(convertParams.FileName,
                                     convertParams.DestinationFolder,
                                     convertParams.AudioFormat,
                                     ref convertParams.NewFileName);
                Trace.Log("Converting finished for '" + convertParams.FileName + "' converted file name: '" + convertParams.NewFileName + "'.");
            }
            catch (Exception e)
            {
                Trace.LogError(e);
                // The source path is attached to the exception so the receiver of ConversionFailed
                // can tell which dictation failed.
                e.Data.Add("ConverterOriginalDictationPath", convertParams.FileName);
                _queueManager.ConversionFailed(e);
            }
            finally
            {
                UnsubscribeConversionProgressEvent();
                // Runs on success and failure alike, so every conversion that starts reaches the
                // queue manager here; a failure reports ConversionFailed before this call.
                _queueManager.ConversionFinished();
            }
            Trace.LogReturn("ConverterManager", "ConvertDictation");
        }

        private void UnsubscribeConversionProgressEvent()
        {
            // Errors from removing the handler are only logged, so they cannot escape the finally
            // block or prevent a conversion from starting.
            try
            {
                _dictFileMgr.ConversionProgressEvent -= OnConversionProgress;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
        }

        void OnConversionProgress(ConversionProgressEventArgs e)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                // Cancellation reaches the converter through e.Cancel instead of an exception
                // thrown from the callback.
                e.Cancel = true;
            }

            // Progress limiting !!!
            if (_prevProgress + 10 <= e.ProgressPercentage || e.ProgressPercentage == 100)
            {
                _prevProgress = e.ProgressPercentage;
            }
        }
    }

    /// <summary>
    /// Structure for parameters of the conversion.
    /// </summary>
    public class ConvertParams
    {
        WAVEFORMATEX m_ActualTargetWaveFormat = WAVEFORMATEX.Empty;

        public WAVEFORMATEX ActualTargetWaveFormat
        {
            // An unset or Empty value makes the getter return the CELP 8 kHz mono wave format
            // instead.
            get { return m_ActualTargetWaveFormat != WAVEFORMATEX.Empty ? m_ActualTargetWaveFormat : SupportedAudioFormats.CELP8kHzMono.WaveFormatEx; }
            set { m_ActualTargetWaveFormat = value; }
        }

        public enAudioFormat AudioFormat;
        public string DestinationFolder;
        public string FileName;
        /// <summary>
        /// Filled in by the Convert call in ConverterManager through its ref argument.
        /// </summary>
        public string NewFileName;

        public override string ToString()
        {
            return
              "DestinationFolder=" + DestinationFolder +
              " FileName=" + FileName +
              " NewFileName=" + NewFileName;
        }

    }

}
