/*
 * Adds an Initialize entry point to the offline recognition folder manager that binds it to a
 * dictation property control, logging any failure and rethrowing it unchanged.
 */
using System;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;

namespace SEEDNSSrServerImpl.FolderWatcher
{
    public class SRServerFolderManager : OfflineRecognitionFolderManager
    {
        public void Initialize(DictationPropertyControl dictPropController)
        {
            Trace.Log("OfflineRecognitionFolderManager.Initialize");

            try
            {
                InitializeDictationPropertyControl(dictPropController);
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                throw;
            }
        }
    }
}
