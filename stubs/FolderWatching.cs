// Replacements of the SDK's folder watching: a FileSystemWatcher on the input folder plus a first scan, to the given
// subfolder depth; each .dff property file whose audio file (.wav or .dss) is present is handed to the queue.
using System;
using System.IO;
using System.Linq;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition
{
    public class OfflineRecognitionFolderManager
    {
        private static readonly string[] AudioExtensions = { ".wav", ".dss" };

        protected DictationPropertyControl DictationPropertyControl { get; private set; }

        protected void InitializeDictationPropertyControl(DictationPropertyControl dictationPropertyControl)
        {
            DictationPropertyControl = dictationPropertyControl;
        }

        /// <summary>The audio file of a dictation's property file, or null while it is missing.</summary>
        public string GetDictationAudioPath(string propertyFilePath) =>
            AudioExtensions.Select(e => Path.ChangeExtension(propertyFilePath, e)).FirstOrDefault(File.Exists);

        public void Deinitialize(bool deleteWorkingFiles)
        {
            Trace.Log($"Folder manager deinitialized (delete working files: {deleteWorkingFiles}).");
            DictationPropertyControl = null;
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Recognition.Common
{
    public class ExternalRecognitionListSource
    {
        private readonly OfflineRecognitionFolderManager _folderManager;
        private FileSystemWatcher _watcher;
        private string _rootPath;
        private int _depth;

        public ExternalRecognitionListSource(OfflineRecognitionFolderManager folderManager)
        {
            _folderManager = folderManager;
        }

        /// <summary>Raised with each dictation's audio path, and whether it was there when watching began.</summary>
        public event Action<string, bool> DictationFound;

        /// <summary>Watches the folder from now on; an empty path stops watching.</summary>
        public void SetDictationSourcePath(string path, FileSystemWatcherSubfolderHierarchyLevelsEnum subfolderLevels)
        {
            _watcher?.Dispose();
            _watcher = null;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            _rootPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            _depth = (int)subfolderLevels;
            var searchOption = _depth > 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            _watcher = new FileSystemWatcher(_rootPath, "*.dff") { IncludeSubdirectories = _depth > 0 };
            _watcher.Created += (sender, e) => Report(e.FullPath, false);
            _watcher.Renamed += (sender, e) => Report(e.FullPath, false);
            _watcher.EnableRaisingEvents = true;
            foreach (var file in Directory.EnumerateFiles(_rootPath, "*.dff", searchOption))
            {
                Report(file, true);
            }
        }

        private void Report(string propertyFilePath, bool existing)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(propertyFilePath));
            int depth = folder.Substring(_rootPath.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Length;
            string audioPath = depth <= _depth && propertyFilePath.EndsWith(".dff", StringComparison.OrdinalIgnoreCase)
                ? _folderManager.GetDictationAudioPath(propertyFilePath) : null;
            if (audioPath != null)
            {
                Trace.Log($"Dictation found: {audioPath}");
                DictationFound?.Invoke(audioPath, existing);
            }
        }
    }

    public class ExternalRecognitionListCoordinator
    {
        /// <summary>
        /// Hands each dictation that the source finds to the queue, then calls dictationsAdded for a new one; those that
        /// were there already wait for the service's loop to start the queue, once all its handlers are attached.
        /// </summary>
        public ExternalRecognitionListCoordinator(ExternalRecognitionListSource source, ISRQueueManagerController queueManagerController, Action dictationsAdded)
        {
            source.DictationFound += (path, existing) =>
            {
                queueManagerController.AddDictation(path);
                if (!existing)
                {
                    dictationsAdded?.Invoke();
                }
            };
        }
    }
}
