/*
 * Connects a watched dictation folder to the recognition queue. Initialize builds a chain of three
 * objects: an SRServerFolderManager bound to the dictation property control, an
 * ExternalRecognitionListSource over that manager, and an ExternalRecognitionListCoordinator
 * linking the source to the queue controller, with StartQueue as its callback. The source is then
 * pointed at the folder and subfolder depth given to the constructor. Deinitialize releases the
 * folder manager and sets the source's path to an empty one with no subfolders.
 */
using System;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Common;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Common;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;

namespace SEEDNSSrServerImpl.FolderWatcher
{
    public class FolderWatcherManager : IDeinitializableComponent
    {
        private string _watchedFolderPath = "";

        private ExternalRecognitionListCoordinator _externalRecognitionListCoordinator;
        private ExternalRecognitionListSource _externalRecognitionListSource;
        private SRServerFolderManager _srServerFolderManager;

        DictationPropertyControl _dictationPropertyControl;
        ISRQueueManagerStatus _queueManagerStatus;
        ISRQueueManagerController _queueManagerController;
        FileSystemWatcherSubfolderHierarchyLevelsEnum _watchedSubfolderLevels;


        /// <summary>
        /// Only stores its arguments; nothing is watched until Initialize runs.
        /// </summary>
        public FolderWatcherManager(string watchedFolderPath,
                                    FileSystemWatcherSubfolderHierarchyLevelsEnum watchedSubfolderLevels,
                                    DictationPropertyControl dictationPropertyControl,
                                    ISRQueueManagerController queueManagerController,
                                    ISRQueueManagerStatus queueManagerStatus)
        {
            _watchedFolderPath = watchedFolderPath;
            _watchedSubfolderLevels = watchedSubfolderLevels;
            _dictationPropertyControl = dictationPropertyControl;
            _queueManagerController = queueManagerController;
            _queueManagerStatus = queueManagerStatus;
        }

        public void Initialize()
        {
            Trace.LogEnter(typeof(FolderWatcherManager).ToString(), "Initialize");

            _srServerFolderManager = new SRServerFolderManager();
            // The folder manager is bound to the property control before it is handed to the list
            // source.
            _srServerFolderManager.Initialize(_dictationPropertyControl);

            _externalRecognitionListSource = new ExternalRecognitionListSource(_srServerFolderManager);

            _externalRecognitionListCoordinator = new ExternalRecognitionListCoordinator(_externalRecognitionListSource, _queueManagerController, StartQueue);
            
            // The folder is set last, after the coordinator and its StartQueue callback are in
            // place.
            _externalRecognitionListSource.SetDictationSourcePath(_watchedFolderPath, _watchedSubfolderLevels);
        }

        public void Deinitialize()
        {
            Trace.LogEnter(typeof(FolderWatcherManager).ToString(), "Deinitialize");

            // Deinitialize must follow Initialize, since both objects it uses are created there.
            _srServerFolderManager.Deinitialize(false);
            _externalRecognitionListSource.SetDictationSourcePath("", FileSystemWatcherSubfolderHierarchyLevelsEnum.NoSubFolders);
        }

        private void StartQueue()
        {
            Trace.LogEnter(typeof(FolderWatcherManager).ToString(), "StartQueue");
            try
            {
                // Dragon is pinged before the queue is started; an exception from either call is
                // logged and not passed back to the coordinator that invoked this callback.
                _queueManagerController.PingDragon();
                _queueManagerController.Start();
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
        }
    }
}
