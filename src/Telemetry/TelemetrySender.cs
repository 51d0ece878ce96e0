/*
 * Reports each finished dictation to telemetry, whether recognition succeeded or rejected it.
 * Initialize attaches handlers to both the QueueItemRecognized and QueueItemRejected events of the
 * queue manager, and Deinitialize detaches both. Each handler passes the item information to one
 * shared method. That method tracks an SRJobFinished event tagged with the job type Dragon and the
 * item's rejection code as text.
 */
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Recognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;
using SpeechExec.Analytics;

namespace SEEDNSSrServerImpl.Telemetry
{
    /// <summary>
    /// Tracks one telemetry event for each dictation that the queue finishes, recognized or rejected.
    /// </summary>
    public class TelemetrySender : IDeinitializableComponent
    {
        private const string CLASS_NAME = "TelemetrySender";

        private readonly QueueManager _queueManager;

        public TelemetrySender(QueueManager queueManager)
        {
            _queueManager = queueManager;
        }

        public void Initialize()
        {
            Trace.LogEnter(CLASS_NAME, "Initialize");

            _queueManager.QueueItemRecognized += OnQueueItemRecognized;
            _queueManager.QueueItemRejected += OnQueueItemRejected;
        }

        public void Deinitialize()
        {
            Trace.LogEnter(CLASS_NAME, "Deinitialize");

            _queueManager.QueueItemRecognized -= OnQueueItemRecognized;
            _queueManager.QueueItemRejected -= OnQueueItemRejected;
        }

        private void OnQueueItemRecognized(object sender, QueueItemRecognizedEventArgs e)
        {
            TrackFinishedItem(e.RecognitionItemInformation);
        }

        private void OnQueueItemRejected(object sender, QueueItemRejectedEventArgs e)
        {
            TrackFinishedItem(e.RecognitionItemInformation);
        }

        private static void TrackFinishedItem(RecognitionItemInformation info)
        {
            // The job type is fixed, so recognized and rejected items differ in this event only by
            // the rejection code text that each item carries.
            SEETelemetry.TrackEvent("SRJobFinished", ("SRJobType", "Dragon"), ("RejectionCode", info.RejectionCode.ToString()));
        }
    }
}
