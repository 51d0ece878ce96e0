/*
 * Writes the outcome of each successful recognition back into the dictation's properties.
 * Initialize attaches to the queue manager's QueueItemRecognized event and Deinitialize detaches.
 * For each event the handler loads the dictation's property set through the queue manager's
 * DictPropControl, then sets the result code and recognized text as two custom properties. It
 * saves only after both are set. Any exception is logged and does not reach the code that raised
 * the event.
 */
using System;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Recognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;
using SpeechExec.Recognition.Common.Enums;

namespace SEEDNSSrServerImpl.PropertyHandling
{
    /// <summary>
    /// Records the recognition result code and text on each recognized dictation.
    /// </summary>
    public class DictationPropertyUpdater : IDeinitializableComponent
    {
        private const string CLASS_NAME = "DictationPropertyUpdater";

        private readonly QueueManager _queueManager;

        public DictationPropertyUpdater(QueueManager queueManager)
        {
            _queueManager = queueManager;
        }

        public void Initialize()
        {
            Trace.LogEnter(CLASS_NAME, "Initialize");

            _queueManager.QueueItemRecognized += OnQueueItemRecognized;
        }

        public void Deinitialize()
        {
            Trace.LogEnter(CLASS_NAME, "Deinitialize");

            _queueManager.QueueItemRecognized -= OnQueueItemRecognized;
        }

        private void OnQueueItemRecognized(object sender, QueueItemRecognizedEventArgs e)
        {
            Trace.LogEnter(CLASS_NAME, "OnQueueItemRecognized");

            try
            {
                IDictationProperty dictProp = null;
                _queueManager.DictPropControl.GetDictationProperty(e.RecognitionItemInformation.OriginalDictationPath, out dictProp);
                // The enum is stored as its int value. RejectionCode.None is used because this
                // handler runs only for recognized items, never for rejected ones.
                setCustomProperty(dictProp, "SRServerRecognitionResultCode", (int)RejectionCode.None);
                setCustomProperty(dictProp, "SRServerRecognitionResultText", e.RecognitionItemInformation.RecognizedText);
                // If either setter throws, control jumps to the catch and this save is skipped for
                // that dictation.
                dictProp.SaveDictationProperties();
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }
        }

        /// <summary>
        /// Static and public so any property set can be passed in; it only traces the name and
        /// value before delegating to SetCustomValue.
        /// </summary>
        public static void setCustomProperty(IDictationProperty dictProp, string name, object value)
        {
            Trace.LogEnter(CLASS_NAME, "setCustomProperty", "{0}={1}", name, value);

            dictProp.SetCustomValue(name, value);
        }
    }
}
