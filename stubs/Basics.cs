// Replacements of the SDK's basic helpers: object registry, environment, value formatting, file and folder helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;
using Zentevik.GALNENIA.SpeechExec.Common.Resources;

namespace Zentevik.GALNENIA.SpeechExec.Core
{
    public static class ObjectFactory
    {
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static void RegisterInstance<T>(T instance)
        {
            lock (_instances)
            {
                _instances[typeof(T)] = instance;
            }
        }

        /// <summary>Returns the registered instance; with createNew, a new instance replaces it.</summary>
        public static T GetInstance<T>(bool createNew) where T : class
        {
            lock (_instances)
            {
                if (createNew)
                {
                    _instances[typeof(T)] = Activator.CreateInstance<T>();
                }
                return _instances.TryGetValue(typeof(T), out var instance) ? (T)instance : null;
            }
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.SpeechControl
{
    /// <summary>Marks that speech control has not been initialized yet; a new instance resets the signal.</summary>
    public class SpeechControlNoInitSignal
    {
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Enums
{
    public enum WorklistAppType
    {
        SRService
    }

    public enum FileSystemWatcherSubfolderHierarchyLevelsEnum
    {
        NoSubFolders = 0,
        FirstLevelSubFolders = 1
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common
{
    public class AppType
    {
        public static AppType I { get; } = new AppType();

        public void SetAppTypeAndRoleForCommon(WorklistAppType appType, bool isAuthor, bool isTranscriptionist)
        {
            Trace.Log($"Application type: {appType}, author role: {isAuthor}, transcriptionist role: {isTranscriptionist}");
        }
    }

    public class SpeechExecEnvironment
    {
        public static SpeechExecEnvironment I { get; private set; } = new SpeechExecEnvironment();

        public string DictationPropertyConfigurationFilePath { get; private set; }

        public static void initialize(string systemSettingsFilePath, string dictationPropertyConfigurationFilePath,
            string supportedAudioFormatsFilePath, string userConfigurationFolder, string userName, string password)
        {
            Trace.Log($"SpeechExec environment: settings '{systemSettingsFilePath}', user '{userName}'");
            I = new SpeechExecEnvironment { DictationPropertyConfigurationFilePath = dictationPropertyConfigurationFilePath };
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Resources
{
    public static class CommonStrings
    {
        public const string BOOL_YES = "Yes";
        public const string BOOL_NO = "No";
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Common.Utility
{
    public class PropertyValueFormatter
    {
        private readonly string _yes;
        private readonly string _no;

        public PropertyValueFormatter(string yes, string no)
        {
            _yes = yes;
            _no = no;
        }

        public string Format(object value) => value is bool b ? (b ? _yes : _no) : Convert.ToString(value, CultureInfo.InvariantCulture);

        public bool ParseBool(string text) => string.Equals(text, _yes, StringComparison.OrdinalIgnoreCase);
    }

    public class PropertyCollectionValueFormatter
    {
        public static PropertyCollectionValueFormatter I { get; } = new PropertyCollectionValueFormatter();

        public PropertyValueFormatter Formatter { get; private set; } = new PropertyValueFormatter(CommonStrings.BOOL_YES, CommonStrings.BOOL_NO);

        public void Initialize(PropertyValueFormatter formatter) => Formatter = formatter;
    }

    public static class StringHelper
    {
        public static bool compare(string a, string b, bool ignoreCase) =>
            string.Equals(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    public static class DirectoryHelper
    {
        public static bool CommonFastFileExists(string path) => File.Exists(path);

        public static void deleteFileSafe(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }

        /// <summary>A folder on an unreachable network share counts as missing after the timeout.</summary>
        public static bool directoryExistsWithTimeout(string path, int timeoutMilliseconds = 5000)
        {
            var check = Task.Run(() => Directory.Exists(path));
            return check.Wait(timeoutMilliseconds) && check.Result;
        }
    }

    public static class InputFolderValidator
    {
        /// <summary>The folder must exist and take a new file.</summary>
        public static bool CheckInputFolderValidity(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !DirectoryHelper.directoryExistsWithTimeout(path))
            {
                return false;
            }
            try
            {
                var probe = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                Trace.LogError($"Folder '{path}' is not writable.", e);
                return false;
            }
        }
    }
}
