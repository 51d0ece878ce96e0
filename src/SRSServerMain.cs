/*
 * Hosts the speech-recognition server. StartService checks blocking preconditions and then starts
 * a foreground worker thread. That thread initializes the environment, the queue manager and the
 * helper components, then loops over the queue until the stop token is cancelled. The queue
 * manager m_Q is shared state: each helper (mail, converter, folder watcher, license error
 * handler, property updater, telemetry sender, profile closer) is built around it or its
 * DictPropControl, so it must be created first. The class also answers m_Q's events for rejected
 * items, test-email detection, encryption passwords and requeue settings, and can start an
 * external restarter after a configured number of minutes. Teardown in DeinitializeSteps frees the
 * license, stops intake and the queue, waits for the queue to stop, and only then releases the
 * rest.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

using Zentevik.GALNENIA.SpeechExec.Shared;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Common;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Common.SystemSettings;
using Zentevik.GALNENIA.SpeechExec.Common.Constants;
using Zentevik.GALNENIA.SpeechExec.Common.Resources;
using Zentevik.GALNENIA.SpeechExec.Recognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Helpers;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.OfflineRecognition;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Backup;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Helpers;
using SpExec.Common.Profiles;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using System.Threading.Tasks;
using SEEDNSSrServerImpl.Dragon;
using System.Threading;
using SEEDNSSrServerImpl.FolderWatcher;
using SEEDNSSrServerImpl.Licensing;
using SEESRServerCommon.Server;
using SEESRServerCommon.Server.Settings;
using SEEDNSSrServerImpl.Conversion;
using SEEDNSSrServerImpl.Mail;
using SEEDNSSrServerImpl.PropertyHandling;
using SEEDNSSrServerImpl.Helpers;
using SEEDNSSrServerImpl.Telemetry;
using Zentevik.GALNENIA.SpeechExec.Recognition.Dragon;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;
using SpeechExec.Recognition.Common.Enums;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace SEEDNSSrServerImpl
{
    /// <summary>
    /// This class implements the SEE DNS SR SERVICE server application.
    /// </summary>
    public class SRSServerMain : SEESRServerCommon.Server.SRServerMainBase
    {
        /// <summary>
        /// Class tag passed to most Trace.LogEnter calls in this class.
        /// </summary>
        private const string CLASS_NAME = "SRSServerMain";
        private const string SERVICE_EXECUTABLE_NAME = "SEESRService";

        /// <summary>
        /// Milliseconds initiateServiceRestart waits for the task that starts the restarter
        /// process; if the task has not finished by then, a TimeoutException is thrown to the
        /// caller.
        /// </summary>
        private const int PROCESS_START_WAIT_PERIOD = 5000;

        /// <summary>
        /// Together with the executable name below, this gives the restarter path
        /// BaseDirectory\SvcRestart\SvcRestarter.exe, which obtainRestarterExeFilePath builds and
        /// checks.
        /// </summary>
        private const string RESTARTER_FOLDER_NAME = "SvcRestart";
        private const string RESTARTER_EXECUTABLE_NAME = "SvcRestarter.exe";

        /// <summary>
        /// Queue manager instance.
        /// </summary>
        QueueManager m_Q;

        /// <summary>
        /// Instance of dictation file manager.
        /// </summary>
        IDictationFileManager _dictFileMgr = null;

        /// <summary>
        /// These components are created by the Initialize methods on the worker thread. They stay
        /// null if StartThreadWork fails before reaching them, so teardown code wraps or
        /// null-checks its calls to them.
        /// </summary>
        FolderWatcherManager _folderWatcherManager = null;
        RecognitionResultBackupManager _recognitionResultBackupManager = null;
        RecognitionResultCleanupManager _recognitionResultCleanupManager = null;

        /// <summary>
        /// Starts one day in the past so the first restart countdown in
        /// checkAndRestartServiceIfNeeded is logged at once; after that it is logged at most once
        /// every 60 seconds.
        /// </summary>
        private DateTime LastLoggedTime = DateTime.UtcNow.AddDays(-1);
        /// <summary>
        /// Lazy, so the start time is fixed when Value is first read, not when the object is built.
        /// The first read is in checkAndRestartServiceIfNeeded, so the restart interval is counted
        /// from the first loop pass that checks for a restart.
        /// </summary>
        private Lazy<DateTime> ServiceStartTime = new Lazy<DateTime>(() => DateTime.UtcNow);

        ConverterManager _converterManager = null;
        LicenseErrorHandler _licenseErrorHandler = null;
        MailManager _mailManager = null;
        private SEESRServerCommon.Server.Helpers.DeliveryHelper _deliveryHelper = null;
        DictationPropertyUpdater _dictPropUpdater = null;
        TelemetrySender _telemetrySender = null;
        private SEESRServerCommon.Server.Licensing.SRServiceLicenseManager _licenseManager = null;
        DragonProfileCloser _dragonProfileCloser = null;

        /// <summary>
        /// The wait time goes to the base class; the default is 10000 ms. The license manager
        /// created here is released by freeLicenseSafe, both when a blocking precondition fails and
        /// in DeinitializeSteps.
        /// </summary>
        public SRSServerMain(uint waitLoopTimeMilliseconds = 10000)
            : base(waitLoopTimeMilliseconds)
        {
            _licenseManager =
                new SEESRServerCommon.Server.Licensing.SRServiceLicenseManager(Zentevik.GALNENIA.SpeechExec.Enterprise.LicenseClient.LicenseClient.LicenseId.SRSAutomatedSrService);
        }

        /// <summary>
        /// Runs on the service start path. It either throws PreconditionFailedException without
        /// starting the worker, or starts the worker thread and then telemetry.
        /// </summary>
        protected override void StartService()
        {
            Trace.LogEnter(CLASS_NAME, "StartService");

            try
            {
                // Sets a static flag on the Dragon wrapper before any recognition work begins; a
                // failure here is only logged, so startup goes on.
                Zentevik.GALNENIA.SpeechExec.Recognition.Dragon.DragonWrapper.DenyCompatibilityModuleReparation = true;
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }

            //reset init signal
            Zentevik.GALNENIA.SpeechExec.Core.ObjectFactory.GetInstance<Zentevik.GALNENIA.SpeechExec.SpeechControl.SpeechControlNoInitSignal>(true);

            // Blocking preconditions get the license manager. If any fails, the license is freed
            // and m_isWorkerThreadStopped is set, because no worker thread will ever run to set
            // it. Then the exception ends StartService before the thread or telemetry start.
            var preconditionsHelper = new SEESRServerCommon.Server.Helpers.PreconditionsHelper();
            var dragonPreconditions = new DragonPreconditions();
            var blockingPreconditionsFunctions =
                dragonPreconditions.GetBlockingPreconditionFunctions(_licenseManager);
            if (!preconditionsHelper.CheckBlockingPreconditions(new SEESRServerCommon.Logging.EventLogger(), blockingPreconditionsFunctions))
            {
                freeLicenseSafe();
                m_isWorkerThreadStopped.Set();
                throw new SEESRServerCommon.Server.Exceptions.PreconditionFailedException();
            }

            // The worker thread runs its initialization on its own, so InitializeTelemetry below
            // runs at the same time as the worker thread's setup.
            StartSEESRServerMainThread();

            // Telemetry errors are caught inside InitializeTelemetry, so they never fail the
            // service start.
            InitializeTelemetry();
        }

        /// <summary>
        /// Swallows and logs every exception so it can be called on both the failed-start and
        /// shutdown paths without breaking them.
        /// </summary>
        private void freeLicenseSafe()
        {
            Trace.LogCBegin(nameof(freeLicenseSafe));
            try
            {
                _licenseManager.FreeLicense();
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }

        private void StartSEESRServerMainThread()
        {
            Trace.LogEnter(CLASS_NAME, "StartSEESRServerMainThread");

            // IsBackground is false, so this thread keeps the process alive until StartThreadWork
            // returns, even after the starting thread ends.
            new Thread(StartThreadWork)
            {
                Name = "SEESRServerMain",
                IsBackground = false
            }.Start();
        }

        /// <summary>
        /// Order matters here. Environment and formatter setup come first, then the queue manager,
        /// then each component that takes m_Q or its DictPropControl. Apart from templates,
        /// validity checks and the profile closer, an exception in any Initialize step skips the
        /// rest, is logged and rethrown, and the finally still runs RunDeinitialize.
        /// </summary>
        internal void StartThreadWork()
        {
            Trace.LogEnter(CLASS_NAME, "StartThreadWork");

            try
            {
                // Root folder for the configuration file paths passed to
                // SpeechExecEnvironment.initialize below.
                string seeRoot = CommonRegistrySettings.CommonInstance.SEERoot;
                var preconditionsHelper = new SEESRServerCommon.Server.Helpers.PreconditionsHelper();
                var dragonPreconditions = new DragonPreconditions();
                var nonBlockingPreconditionsFunctions = dragonPreconditions.GetNonBlockingPreconditionFunctions();

                // Any result of the non-blocking check is not used, so startup continues whatever
                // it finds.
                preconditionsHelper.CheckNonBlockingPreconditions(nonBlockingPreconditionsFunctions);

                LogUserSettings();

                AppType.I.SetAppTypeAndRoleForCommon(Zentevik.GALNENIA.SpeechExec.Common.Enums.WorklistAppType.SRService, false,
                    true);
                
                // Must run before InitializeQueueManager, which reads
                // SpeechExecEnvironment.I.DictationPropertyConfigurationFilePath. The current
                // process user name is passed as the user.
                SpeechExecEnvironment.initialize(
                    Path.Combine(seeRoot, "SystemConfiguration\\PSP.SpeechExec.SystemDefaultSettings.xml"),
                    Path.Combine(seeRoot, "DictationProperties\\PSP.SpeechExec.DictationPropConfiguration.xml"),
                    Path.Combine(seeRoot, "SystemConfiguration\\PSP.SpeechExec.SupportedAudioFormats.xml"),
                    Path.Combine(seeRoot, "UserConfiguration"),
                    Environment.UserName, null );

                // Boolean property values are formatted with the shared yes/no strings.
                PropertyCollectionValueFormatter.I.Initialize(
                    new PropertyValueFormatter(CommonStrings.BOOL_YES, CommonStrings.BOOL_NO));

                // Registered in ObjectFactory so DeinitializeSteps can fetch this pinger again and
                // stop it.
                ObjectFactory.RegisterInstance(new DragonPinger(true));

                // Must come first: it creates m_Q and its DictPropControl, which every later
                // Initialize method uses.
                InitializeQueueManager();

                InitializeTemplates();

                // Mail must exist before InitializeLicenseErrorHandler, which receives
                // _mailManager. It also must exist before any rejection event uses it.
                InitializeMailManager();

                // Uses m_Q.DictPropControl set in InitializeQueueManager to obtain the dictation
                // file manager.
                InitializeConverterManager();

                InitializeRecognitionResultManagers();

                InitializeFolderWatcherManager();

                InitializeLicenseErrorHandler();

                InitializeDictationPropertyUpdater();

                InitializeTelemetrySender();

                InitializeDragonProfileCloser();

                // Once checkAndRestartServiceIfNeeded returns true, this flag stops further
                // restart checks for the life of this run, so the restarter is started at most
                // once.
                var hasServiceRestartedDueToDragonModel = false;
                // Case-insensitive compare of the stored mode string with the enum name
                // ByMinutesSinceServiceStart. It is read once, so a changed mode applies only
                // after the thread starts again.
                var useAutomaticServiceRestart = StringHelper.compare(UserSettingsController.I
                    .GetStringItem(SettingIDs.SR_Server_Dragon_AttemptServiceRestartMode).Value,
                    SRServiceRestartMode.ByMinutesSinceServiceStart.ToString(), true);
                // Each pass runs the queue, then the optional restart check, then the profile
                // closer, then waits. The stop token is checked between steps, so a stop request
                // ends the loop without another wait or queue run.
                while (true)
                {
                    if (m_serviceStoptokenSource.IsCancellationRequested)
                        break;

                    m_Q.Start();

                    if (m_serviceStoptokenSource.IsCancellationRequested)
                        break;

                    if (!hasServiceRestartedDueToDragonModel && useAutomaticServiceRestart)
                        hasServiceRestartedDueToDragonModel = checkAndRestartServiceIfNeeded();

                    _dragonProfileCloser.CheckAndCloseProfileIfNeeded();

                    if (m_serviceStoptokenSource.IsCancellationRequested)
                        break;

                    waitLoop();
                }

                return;
            }
            catch (Exception exc)
            {
                // The error is logged and rethrown. The finally runs RunDeinitialize on both a
                // normal stop and a failure.
                Trace.LogError(exc);
                throw exc;
            }
            finally
            {
                RunDeinitialize();
            }
        }

        /// <summary>
        /// Returns true only when the restarter was found and its start task finished within the
        /// wait period. Example: setting 0 or below gives 1440 minutes. With setting 90 and 95
        /// minutes since start, a restart is attempted. With setting 90 and 30 minutes since start,
        /// "due in 01:00:00" is logged at most once a minute.
        /// </summary>
        private bool checkAndRestartServiceIfNeeded()
        {
            Trace.LogEnterC("", "", nameof(checkAndRestartServiceIfNeeded));

            // Current setting is number of minutes between service restarts
            int minutesBetweenRestarts = UserSettingsController.I
                .GetIntItem(SettingIDs.SR_Server_Dragon_AttemptServiceRestartAfterXMinutes).IntValue;

            // While only service restart value less than 1 min is ignored, also explicitly ignore 'less or equal to zero'
            uint actualRestartIntervalInMinutes = (uint)(minutesBetweenRestarts < 1 ? 1440 : minutesBetweenRestarts);

            // On the very first call this reads ServiceStartTime.Value for the first time, which
            // fixes the start at now, so sinceServiceStart is near zero.
            TimeSpan sinceServiceStart = DateTime.UtcNow - ServiceStartTime.Value;
            bool restartNeeded = sinceServiceStart.TotalMinutes >= actualRestartIntervalInMinutes;
            if (restartNeeded)
            {
                Trace.LogC($"_restartNeeded: {restartNeeded}", nameof(checkAndRestartServiceIfNeeded));

                // A missing restarter, a timeout or a start error is logged and false is returned.
                // The flag in StartThreadWork stays false, so the next loop pass tries again.
                try
                {
                    string restarterExeFullFileSpec = obtainRestarterExeFilePath();

                    initiateServiceRestart(restarterExeFullFileSpec);
                    return true;
                }
                catch (Exception e)
                {
                    Trace.LogErrorC(e, nameof(checkAndRestartServiceIfNeeded));
                }
            }
            else if ((DateTime.UtcNow - LastLoggedTime).TotalSeconds >= 60)
            {
                LastLoggedTime = DateTime.UtcNow;
                // Remaining time is the interval minus elapsed minutes, turned into a TimeSpan.
                // For example, 1440 minus 60.5 gives 23:59:30.
                Trace.LogC($"Automatic service restart due in: {TimeSpan.FromMinutes(actualRestartIntervalInMinutes - sinceServiceStart.TotalMinutes)}.", nameof(checkAndRestartServiceIfNeeded));
            }
                
            return false;
        }

        private string obtainRestarterExeFilePath()
        {
            Trace.LogEnterC("", "", nameof(obtainRestarterExeFilePath));

            // Resolved from the application base directory, so the restarter must ship in a
            // subfolder beside the service binaries.
            string currentExecutingPath = AppDomain.CurrentDomain.BaseDirectory;
            string restarterExeFullFileSpec = Path.Combine(Path.Combine(currentExecutingPath, RESTARTER_FOLDER_NAME), RESTARTER_EXECUTABLE_NAME);

            Trace.Log($"_restarterExeFullFileSpec: {restarterExeFullFileSpec}");

            // Throws FileNotFoundException when the file is absent; checkAndRestartServiceIfNeeded
            // catches it and returns false.
            if (!DirectoryHelper.CommonFastFileExists(restarterExeFullFileSpec))
                throw new FileNotFoundException($"{RESTARTER_EXECUTABLE_NAME} file not found", restarterExeFullFileSpec);

            return restarterExeFullFileSpec;
        }

        private void initiateServiceRestart(string restarterExeFullFileSpec)
        {
            Trace.LogEnterC("", "", nameof(initiateServiceRestart));

            // This process's id is handed to the restarter on its command line as "-p <pid>".
            int pid = Process.GetCurrentProcess().Id;
            var startInfo = new ProcessStartInfo
            {
                FileName = restarterExeFullFileSpec,
                WorkingDirectory = Path.GetDirectoryName(restarterExeFullFileSpec),
                UseShellExecute = false,
                Arguments = $"-p {pid}"
            };

            // Process.Start runs on a pool task so a start that hangs cannot hold the worker
            // thread longer than PROCESS_START_WAIT_PERIOD. If process is null, reading Id throws
            // inside the try, and procID stays -1. Dispose only releases the handle; it does not
            // end the child process.
            Task invokingTask = Task.Run(() =>
            {
                Trace.LogC("Calling Process.Start in Task", nameof(initiateServiceRestart));
                var process = Process.Start(startInfo);
                int procID = -1;
                try
                {
                    procID = process.Id;
                }
                catch (Exception e)
                {
                    Trace.LogErrorC(e, nameof(initiateServiceRestart));
                }
                process?.Dispose();

                Trace.LogC("-----------------------------------------------", nameof(initiateServiceRestart));
                Trace.LogC("Successfully started: " + "_restarterExeFullFileSpec" + ": " + restarterExeFullFileSpec, nameof(initiateServiceRestart));
                Trace.LogC($"              procID: {procID}", nameof(initiateServiceRestart));
                Trace.LogC("-----------------------------------------------", nameof(initiateServiceRestart));
            });

            try
            {
                // Wait with a timeout returns on expiry without cancelling the task, which keeps
                // running on its own. An exception thrown inside the task reaches here as an
                // AggregateException and is unwrapped below to its inner exception.
                invokingTask.Wait(PROCESS_START_WAIT_PERIOD);
                if(!invokingTask.IsCompleted)
                {
                    Trace.LogC("Process timed out: SvcRestarter not started", nameof(initiateServiceRestart));
                    throw new TimeoutException();
                }
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// If we're using RoamingProfile, pick first valid network directory and set that as the DragonProfileFolder.
        /// Else if using local (normal) Product Profile, attempt to aqcuire use custom settings and inform queue.
        ///
        /// See: DragonWrapper.[IsRoamingUsed|GetRoamingUserNetworkDirectories] and [UseCustomDragonProfileFolderPath|CustomDragonProfileFolderPath].
        /// </summary>
        private void setDragonProfilePath()
        {
            // The queue path is reset to empty first. So when there is no wrapper, or roaming
            // lookup fails, or local mode has no custom path, the path stays empty and
            // CheckDragonProfileFolderValidity skips its check.
            Trace.LogEnter(CLASS_NAME, "setDragonProfilePath");

            m_Q.DragonProfileFolderPath = "";
            DragonWrapper dw = SingletonManager.DragonWrapper;

            if (dw == null) return;

            // check if we're doing Roaming...
            bool useRoaming = false;
            try
            {
                // A failure reading the roaming flag is logged and treated as local mode.
                useRoaming = dw.IsRoamingUsed;
            }
            catch (Exception e)
            {
                Trace.LogError("Error getting IsRoamingUsed!", e);
            }

            if (useRoaming)
            {
                Trace.Log("Dragon running in Roaming mode.");
                string foundPath = "";
                try
                {
                    // A null array makes FirstOrDefault throw; the catch logs it and foundPath
                    // stays empty. An empty array gives null, which the ?? below turns into an
                    // empty path.
                    string[] paths = dw.GetRoamingUserNetworkDirectories();

                    // print found paths
                    if (paths != null)
                    {
                        Trace.LogUsage("Roaming network directories found:");
                        foreach (string s in paths)
                            Trace.LogUsage(s);
                    }

                    // choose the first one (usually the only one there)
                    foundPath = paths.FirstOrDefault();
                    Trace.LogUsage("Using first roaming network directory: " + (foundPath == null ? "Not available!" : foundPath));
                }
                catch (Exception e)
                {
                    Trace.LogError("Error getting GetRoamingUserNetworkDirectories!", e);
                }
                m_Q.DragonProfileFolderPath = foundPath ?? string.Empty;
            }
            else
            {
                try
                {
                    Trace.Log("Dragon running in local mode.");
                    // Unlike the roaming branch, errors here are rethrown. That ends
                    // InitializeQueueManager and so the worker thread's startup.
                    bool useCustom = UserSettingsController.I.GetBoolItem(SettingIDs.SR_Server_Dragon_UseCustomDragonProfileFolderPath).BoolValue;

                    if (useCustom)
                    {
                        Trace.Log("Custom Dragon profile folder path enabled, attempting to update DragonWrapper with settings...");
                        var path = UserSettingsController.I.GetStringItem(SettingIDs.SR_Server_Dragon_CustomDragonProfileFolderPath).Value;

                        Trace.Log($"Use Dragon custom profile folder path: {useCustom}");
                        Trace.Log($"Dragon custom profile folder path: {path}");

                        var customProfileFolderOptions = new DragonCustomProfileFolderOptions()
                        {
                            UseCustomDragonProfileFolderPath = useCustom,
                            CustomDragonProfileFolderPath = path
                        };

                        // The same custom path goes both to the static wrapper options and to the
                        // queue, so both use one folder.
                        DragonWrapper.SetCustomDragonProfilePathOptions(customProfileFolderOptions);

                        m_Q.DragonProfileFolderPath = path;
                    }
                }
                catch (Exception e)
                {
                    Trace.LogError(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only writes settings to the trace; every error is logged and swallowed, so it can never
        /// stop startup.
        /// </summary>
        private void LogUserSettings()
        {
            Trace.LogEnter(CLASS_NAME, "LogUserSettings");

            try
            {
                var logHeader = "Read user xml setting:";

                var useTemplates = UserSettingsController.I.GetBoolItem(SettingIDs.Rules_EnableTemplates).BoolValue;

                Trace.LogUsage($"{logHeader} Use templates: {useTemplates}");

                var licenseServerAddress = UserSettingsController.I.GetStringItem(SettingIDs.Enterprise_LicenseServerName).Value;
                Trace.LogUsage($"{logHeader} License server address: {licenseServerAddress}");

                var licenseServerPort = UserSettingsController.I.GetIntItem(SettingIDs.Enterprise_LicenseServerPort).IntValue;
                Trace.LogUsage($"{logHeader} License server port: {licenseServerPort}");

                var queueFolder = UserSettingsController.I.GetStringItem(SettingIDs.SR_QueueForEnterpriseFolder).Value;
                Trace.LogUsage($"{logHeader} SR queue folder path: {queueFolder}");

                var watchFirstLevelSubfolders = UserSettingsController.I.GetBoolItem(SettingIDs.SR_QueueForEnterpriseWatchFirstLevelSubfolders).BoolValue;

                Trace.LogUsage($"{logHeader} Add dictations from first level subfolders: {watchFirstLevelSubfolders}");

                var profiles = UserSettingsController.I.GetProfileColl(SettingIDs.WL_EMailProfiles);
                // Just one e-mail profile name is checked; the log shows whether it exists in the
                // configured profile collection.
                var profileNames = new string[]{ "SRServer_SMTP" };
                foreach(var name in profileNames)
                {
                    var exists = profiles != null && profiles.Exists(name);

                    Trace.LogUsage($"{logHeader} Email profile '{name}': {exists}");
                }
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }

        /// <summary>
        /// Initializes the queue manager instance.
        /// </summary>
        private void InitializeQueueManager()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeQueueManager");

            // Builds the queue, gives it a property control that holds the two injected result
            // properties, sets and checks the profile folder, and then attaches the queue's event
            // handlers.
            m_Q = new QueueManager();

            var dictPropCtl = new DictationPropertyControl();
            // The injection handler is attached only for this one initialization call. It is
            // removed in the finally, even if initialization throws, so it never runs for later
            // property loads.
            dictPropCtl.InjectCustomProperties += _dictPropCtl_InjectCustomProperties;
            try
            {
                dictPropCtl.InitializeWithMasterDataPropertiesInjected(
                    SpeechExecEnvironment.I.DictationPropertyConfigurationFilePath);
            }
            finally
            {
                try
                {
                    dictPropCtl.InjectCustomProperties -= _dictPropCtl_InjectCustomProperties;
                }
                catch { }
            }
            // Assigned after initialization, so the control the queue sees already includes the
            // injected properties.
            m_Q.DictPropControl = dictPropCtl;

            // set the profile folder path
            setDragonProfilePath();

            // The validity result is only logged; an invalid or unreachable folder does not stop
            // startup.
            CheckDragonProfileFolderValidity();

            // Handlers are attached last and detached in DeinitializeSteps before
            // m_Q.DeInitialize.
            m_Q.QueueItemRejected += M_Q_QueueItemRejected;
            m_Q.ValidateSrServerTestEmailDictation += M_Q_ValidateSrServerTestEmailDictation;
            m_Q.GetEncryptionPassword += M_Q_GetEncryptionPassword;
            m_Q.GetAutomaticRequeueSettings += M_Q_GetAutomaticRequeueSettings;
        }

        private void CheckDragonProfileFolderValidity()
        {
            Trace.LogEnter(nameof(DragonPreconditions), nameof(CheckDragonProfileFolderValidity));
            if (string.IsNullOrEmpty(m_Q.DragonProfileFolderPath))
            {
                Trace.Log("Dragon profile folder validation is skipped since the folder path is empty.");
                return;
            }
            try
            {
                // Exceptions from the validator are logged just like a FAILURE result; neither one
                // changes the stored path.
                var isvalid = InputFolderValidator.CheckInputFolderValidity(m_Q.DragonProfileFolderPath);
                Trace.Log("Dragon profile folder validity completed with " +
                    (isvalid ? "SUCCESS" : "FAILURE"));
            }
            catch (Exception e)
            {
                Trace.LogError("Dragon profile folder validity failed with the following error:", e);
            }
        }

        /// <summary>
        /// Adds the integer result code and string result text properties that
        /// M_Q_QueueItemRejected later writes. Each is added to both lists only when its id is not
        /// already there, so running twice adds no duplicates.
        /// </summary>
        private void _dictPropCtl_InjectCustomProperties(List<CommonDeclarations.PropertyConfigInfo> propertyConfigInfos, List<string> propertyNames)
        {
            var props = new[] {
                new CustomDictationProperty("SRServerRecognitionResultCode", enBasicTypes.eBTInt),
                new CustomDictationProperty("SRServerRecognitionResultText", enBasicTypes.eBTString)
            };
            for (var i = 0; i < props.Length; i++)
            {
                var prop = props[i];
                if (!propertyConfigInfos.Any(x => x.sIdentifier == prop.ID))
                {
                    propertyConfigInfos.Add(new CommonDeclarations.PropertyConfigInfo
                    {
                        sIdentifier = prop.ID,
                        sLabel = "",
                        nType = prop.Type,
                        bAuthorInputRequired = false,
                        bTranscriptionistInputRequired = false,
                        bEditableForAuthor = false,
                        bEditableForTranscriptionist = false,
                        bCustomProperty = false,
                        bDisplayedDirectly = true,
                        bIsDPM2Property = false,
                        sEnumIdentifier = "",
                        dfMin = 0,
                        dfMax = Double.NaN,
                        nStringSimpleEdit = enStringEditTypes.NoSimpleEdit
                    });
                }
                if (!propertyNames.Any(x => x == prop.ID))
                {
                    propertyNames.Add(prop.ID);
                }
            }
        }

        private void InitializeDragonProfileCloser()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeDragonProfileCloser");

            try
            {
                // If construction or Initialize throws, the error is logged and startup goes on.
                _dragonProfileCloser =
                    new DragonProfileCloser(m_Q);
                _dragonProfileCloser.Initialize();
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }

        /// <summary>
        /// Initializes the templates in the queue manager instance.
        /// </summary>
        private void InitializeTemplates()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeTemplates");

            try
            {
                // Template use and the default path are read from settings before the stored user
                // templates are loaded.
                TemplateManager.I.IsTemplateInUse = UserSettingsController.I.GetBoolItem(SettingIDs.Rules_EnableTemplates).BoolValue;
                TemplateManager.I.DefaultTemplatePath = UserSettingsController.I.GetStringItem(SettingIDs.Rules_DefaultTemplatePath).Value;

                // An empty array stands for "no stored templates". A blank setting or invalid
                // Base64 leaves it empty; the Base64 error is logged at debug level only.
                var userTemplateBinary = new byte[] { };
                try
                {
                    var userTemplatesBase64 = UserSettingsController.I.GetStringItem(SettingIDs.Rules_UserTemplates).Value;
                    if (!string.IsNullOrWhiteSpace(userTemplatesBase64))
                    {
                        userTemplateBinary = Convert.FromBase64String(userTemplatesBase64);
                    }
                }
                catch (Exception exc)
                {
                    Trace.LogDebug("Error when deserializing templates");
                    Trace.LogDebug(exc);
                }
                var myTemplates = new Zentevik.GALNENIA.SpeechExec.Recognition.Data.DSTemplates();
                if (userTemplateBinary.Length > 0)
                {
                    Trace.LogC("Deserializing templates");
                    using (var ms = new MemoryStream(userTemplateBinary))
                    {
                        // The binder limits which types the formatter may create. Any other type
                        // throws SerializationException, which the outer catch logs. In that case
                        // Templates below is never assigned, and the TemplateManager keeps
                        // whatever it held before.
                        BinaryFormatter bf = new BinaryFormatter { Binder = new TemplatesSerializationBinder() };
                        var storedTemplates = bf.Deserialize(ms) as Zentevik.GALNENIA.SpeechExec.Recognition.Data.DSTemplates;

                        if (storedTemplates?.SrTemplate?.Rows != null)
                        {
                            foreach (Zentevik.GALNENIA.SpeechExec.Recognition.Data.DSTemplates.SrTemplateRow oldRow in storedTemplates.SrTemplate.Rows)
                            {
                                // Rows are copied by value array into a newly made data set, so
                                // the table handed to TemplateManager belongs to myTemplates, not
                                // to the deserialized instance.
                                myTemplates.SrTemplate.Rows.Add(oldRow.ItemArray);
                            }
                        }
                    }
                }
                TemplateManager.I.Templates = myTemplates.SrTemplate;
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }

        /// <summary>
        /// Lets the binary formatter create only the template data set and the values that a data set writes with it.
        /// </summary>
        private sealed class TemplatesSerializationBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Matching uses the full type name only; the assembly name passed to BindToType is
            /// ignored.
            /// </summary>
            private static readonly Type[] AllowedTypes =
            {
                typeof(Zentevik.GALNENIA.SpeechExec.Recognition.Data.DSTemplates),
                typeof(System.Data.SerializationFormat),
                typeof(System.Data.SchemaSerializationMode),
                typeof(Version)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                return AllowedTypes.FirstOrDefault(t => t.FullName == typeName)
                    ?? throw new System.Runtime.Serialization.SerializationException($"The type '{typeName}' is not allowed in the user templates.");
            }
        }

        private void InitializeMailManager()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeMailManager");

            // The delivery helper is shared with the mail manager. The manager gets the service
            // stop token and is started at once, so mail can be queued from then on.
            _deliveryHelper = new SEESRServerCommon.Server.Helpers.DeliveryHelper();
            _mailManager = new MailManager();
            _mailManager.Initialize(m_serviceStoptokenSource.Token, _deliveryHelper);
            _mailManager.Start();
        }

        private void InitializeConverterManager()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeConverterManager");

            // Initialize dictation file manager instance
            m_Q.DictPropControl.GetDictationFileManager(ref _dictFileMgr);
            // _dictFileMgr is filled by the ref call just above. The converter gets the queue,
            // that file manager and the stop token, and starts immediately.
            _converterManager = new ConverterManager(m_Q, _dictFileMgr, m_serviceStoptokenSource.Token);
            _converterManager.Start();
        }
        
        private void InitializeLicenseErrorHandler()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeLicenseErrorHandler");

            // Receives the mail manager, license manager and queue, so it depends on
            // InitializeMailManager having run first.
            _licenseErrorHandler = new LicenseErrorHandler(_mailManager, _licenseManager, m_Q);
            _licenseErrorHandler.Initialize();
        }

        private void InitializeFolderWatcherManager()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeFolderWatcherManager");

            string watchedFolderPath = UserSettingsController.I.GetStringItem(SettingIDs.SR_QueueForEnterpriseFolder).Value;
            // The stored integer is cast straight to the subfolder-level enum. m_Q is passed for
            // two separate parameters of the watcher manager.
            var watchLevels = (FileSystemWatcherSubfolderHierarchyLevelsEnum)
                UserSettingsController.I.GetIntItem(SettingIDs.SR_QueueForEnterpriseWatchedSubfolderLevels).IntValue;
            _folderWatcherManager = new FolderWatcherManager(watchedFolderPath, watchLevels, m_Q.DictPropControl, m_Q, m_Q);
            _folderWatcherManager.Initialize();
        }

        private void InitializeRecognitionResultManagers()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeRecognitionResultManagers");

            // Initialize components for backup-and-cleanup processes.
            var managers =
                RecognitionResultManagerFactory.CreateAndInitRecognitionResultMangers(m_Q);
            _recognitionResultBackupManager = managers.BackupManager;
            _recognitionResultCleanupManager = managers.CleanupManager;
        }

        private void InitializeDictationPropertyUpdater()
        {
            Trace.LogEnter(CLASS_NAME, "Start");

            // Built around the shared queue; released in DeinitializeCustomComponents.
            _dictPropUpdater = new DictationPropertyUpdater(m_Q);
            _dictPropUpdater.Initialize();
        }

        private void InitializeTelemetrySender()
        {
            Trace.LogEnterC("", "", nameof(InitializeTelemetrySender));

            // Built around the shared queue; released in DeinitializeCustomComponents.
            _telemetrySender = new TelemetrySender(m_Q);
            _telemetrySender.Initialize();
        }

        /// <param name="origDictPath">Original dictation file path, related to ".dff, .wav and .aif2" files</param>
        private void RemoveSrsTestEmailFiles(string origDictPath)
        {
            try
            {
                foreach(var file in
                    Directory.EnumerateFiles(Path.GetDirectoryName(origDictPath), "SRSTestEmail_*"))
                {
                    DirectoryHelper.deleteFileSafe(file);
                }
            }
            catch(Exception e)
            {
                Trace.LogError(e);
            }
        }

        /// <summary>
        /// A test-email dictation sends the test mail and removes its files. Any other non-None
        /// rejection marks the dictation as rejected, stores the code and text, saves the
        /// properties, and queues a rejection mail. Null information or RejectionCode.None does
        /// nothing beyond the log.
        /// </summary>
        private void M_Q_QueueItemRejected(object sender, QueueItemRejectedEventArgs e)
        {
            Trace.LogEnter(CLASS_NAME, "M_Q_QueueItemRejected");

            Trace.Log(e.ToString());

            if (e.RecognitionItemInformation?.RejectionCode == RejectionCode.SRSTestEmailDictation)
            {
                try
                {
                    _mailManager.SendTestEmail();

                    // File removal runs on a separate task so the queue's event thread does not
                    // wait for disk work. The stop token only stops the task from starting if it
                    // is already cancelled.
                    Task.Factory.StartNew(() =>
                    {
                        RemoveSrsTestEmailFiles(e.RecognitionItemInformation.OriginalDictationPath);
                    }, m_serviceStoptokenSource.Token);
                }
                catch (Exception exc)
                {
                    Trace.LogError(exc);
                }
            }
            else if (e.RecognitionItemInformation != null
                && e.RecognitionItemInformation.RejectionCode != RejectionCode.None)
            {
                try
                {
                    IDictationProperty dictProp = null;
                    m_Q.DictPropControl.GetDictationProperty(e.RecognitionItemInformation.OriginalDictationPath, out dictProp);
                    dictProp.State = enDictationState.eDSRejectedBySpeechRecognition;
                    // The save is in a finally, so the rejected state is still written when
                    // setting either custom property fails.
                    try
                    {
                        try
                        {
                            DictationPropertyUpdater.setCustomProperty(dictProp, "SRServerRecognitionResultCode", (int)e.RecognitionItemInformation.RejectionCode);
                            DictationPropertyUpdater.setCustomProperty(dictProp, "SRServerRecognitionResultText", e.RecognitionItemInformation.RejectionReason);
                        }
                        catch (Exception exc)
                        {
                            Trace.LogError(exc);
                        }
                    }
                    finally
                    {
                        dictProp.SaveDictationProperties();
                    }
                }
                catch (Exception exc)
                {
                    Trace.LogError(exc);
                }

                // Kept apart from the property update, so the mail is queued even if reading or
                // saving the properties failed.
                try
                {
                    _mailManager.EnqueueMail(new Mail.RejectedJobEmailItemBuilder(e.RecognitionItemInformation));
                }
                catch (Exception exc)
                {
                    Trace.LogError(exc);
                }
            }
        }
        
        /// <summary>
        /// Case-insensitive prefix test. For example, "SRSTestEmail_01" gives true and "Report_01"
        /// gives false. It is the same prefix RemoveSrsTestEmailFiles uses to find the files to
        /// delete.
        /// </summary>
        private void M_Q_ValidateSrServerTestEmailDictation(IsSrTestEmailEventArgs args)
        {
            if (args != null && !string.IsNullOrWhiteSpace(args.DictationName)
                && args.DictationName.ToLower().StartsWith("srstestemail_"))
            {
                args.IsSrServerTestEmailDictation = true;
            }
            else
            {
                args.IsSrServerTestEmailDictation = false;
            }
        }

        private string M_Q_GetEncryptionPassword(IDictationProperty dictProp)
        {
            Trace.LogEnterC("", "", nameof(M_Q_GetEncryptionPassword));

            // The password is looked up per dictation from its Author property.
            return UserSettingsController.I.GetEncryptionPassword(dictProp.Author);
        }

        /// <summary>
        /// Both settings are read on every call rather than cached here.
        /// </summary>
        private AutoRequeueSettingData M_Q_GetAutomaticRequeueSettings()
        {
            Trace.LogEnterC("", "", nameof(M_Q_GetAutomaticRequeueSettings));

            var isEnabled =
                UserSettingsController.I.GetBoolItem(SettingIDs.SR_QueueAutoRetryNospeechIdxEnabled).BoolValue;
            var retryCount =
                UserSettingsController.I.GetIntItem(SettingIDs.SR_QueueAutoRetryNospeechIdxMaxRetryCount).IntValue;

            return new AutoRequeueSettingData()
            {
                IsEnabled = isEnabled,
                MaxRetryCount = retryCount
            };
        }

        private void InitializeTelemetry()
        {
            Trace.LogEnter(CLASS_NAME, "InitializeTelemetry");

            try
            {
                var seeArgs = GetTelemetryArguments();
                // Besides the job type, the Dragon edition and version go with the start event;
                // either may be null when Dragon is not installed.
                InitializeTelemetryAndTrackStartEvent(
                    ("SRJobType", "Dragon"),
                    ("DragonNaturallySpeakingEdition", seeArgs.DragonNaturallySpeakingEdition),
                    ("DragonNaturallySpeakingVersion", seeArgs.DragonNaturallySpeakingVersion));
            }
            catch (Exception e)
            {
                Trace.LogError(e);
            }
        }

        public static SpeechExec.Analytics.SEETelemetryArguments GetTelemetryArguments()
        {
            Trace.LogEnter(CLASS_NAME, "GetTelemetryArguments");

            string dragonEdition = null;
            string dragonVersion = null;

            // Both values stay null when Dragon is not installed. Otherwise the version is
            // "major.minor"; for example, major 15 and minor 6 give "15.6".
            if (SingletonManager.DragonEnvironment.IsDragonInstalled)
            {
                dragonEdition = string.Format("{0}", SingletonManager.DragonEnvironment.DragonProductInfo.DragonProduct);
                dragonVersion = string.Format("{0}.{1}", SingletonManager.DragonEnvironment.DragonMajorVersion, SingletonManager.DragonEnvironment.DragonMinorVersion);
            }

            var args = new SpeechExec.Analytics.SEETelemetryArguments()
            {
                DragonNaturallySpeakingEdition = dragonEdition,
                DragonNaturallySpeakingVersion = dragonVersion
            };

            return args;
        }

        /// <summary>
        /// Order matters. The license is freed, then the folder watcher stops adding items, then
        /// the queue is stopped and awaited. Only after that are the handlers detached and the
        /// queue, pinger, custom components and Dragon wrapper released, and telemetry flushed.
        /// Most steps have their own try, so one failure does not skip the steps after it.
        /// </summary>
        protected override void DeinitializeSteps()
        {
            Trace.LogEnter(CLASS_NAME, "DeinitializeSteps");
            
            Trace.LogCBegin(nameof(DeinitializeSteps));

            freeLicenseSafe();

            try
            {
                _folderWatcherManager.Deinitialize();
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }

            try
            {
                StopSRQueue();
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }

            // Must follow StopSRQueue and come before the handlers are removed, so rejection
            // events from the last item still reach M_Q_QueueItemRejected.
            WaitIfQueueIsRunning();

            try
            {
                m_Q.ValidateSrServerTestEmailDictation -= M_Q_ValidateSrServerTestEmailDictation;
                m_Q.QueueItemRejected -= M_Q_QueueItemRejected;
                m_Q.GetEncryptionPassword -= M_Q_GetEncryptionPassword;
                m_Q.GetAutomaticRequeueSettings -= M_Q_GetAutomaticRequeueSettings;
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }

            try
            {
                m_Q.DeInitialize();
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }

            try
            {
                // The false argument is passed when fetching the pinger registered in
                // StartThreadWork; the ?. skips Stop when the call returns null.
                var dragonPinger = ObjectFactory.GetInstance<DragonPinger>(false);
                dragonPinger?.Stop();
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }
            
            // Null entries are skipped, which covers components whose Initialize never ran.
            DeinitializeCustomComponents(
                _recognitionResultCleanupManager, _recognitionResultBackupManager,
                _licenseErrorHandler, _dictPropUpdater, _telemetrySender);
            
            try
            {
                // The wrapper is released after the queue and components, which may still use it
                // until they have stopped.
                SingletonManager.DragonWrapper.DetachMakeChangesOfflineEventHandler();
                SingletonManager.DragonWrapper.DeInitialize();
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }

            SpeechExec.Analytics.SEETelemetry.FlushTelemetryInTaskSafe();

            Trace.LogCEnd(nameof(DeinitializeSteps));
        }

        /// <summary>
        /// Stops the queue manager instance.
        /// </summary>
        private void StopSRQueue()
        {
            Trace.LogEnterC("", CLASS_NAME, nameof(StopSRQueue));

            // Null when the worker failed before InitializeQueueManager; nothing to stop then.
            if (m_Q != null)
            {
                Trace.LogCBegin(nameof(StopSRQueue));
                m_Q.Stop();
                Trace.LogCEnd(nameof(StopSRQueue));
            }
        }

        /// <summary>
        /// Waits until the queue has been stopped.
        /// </summary>
        private void WaitIfQueueIsRunning()
        {
            Trace.LogEnterC("", CLASS_NAME, nameof(WaitIfQueueIsRunning));

            try
            {
                Trace.LogC($"{nameof(m_Q)} != null: {m_Q != null}", nameof(WaitIfQueueIsRunning));
                Trace.LogC($"{nameof(m_Q)}.{nameof(m_Q.IsQueueRunning)}: {m_Q?.IsQueueRunning}", nameof(WaitIfQueueIsRunning));
                Trace.LogC($"{nameof(m_Q)}.{nameof(m_Q.ActiveCount)}: {m_Q?.ActiveCount}", nameof(WaitIfQueueIsRunning));
                Trace.LogC($"{nameof(m_Q)}.{nameof(m_Q.CurrentItemRecognitionInfo)} != null: {(m_Q?.CurrentItemRecognitionInfo != null)}", nameof(WaitIfQueueIsRunning));
                Trace.LogC($"{nameof(m_Q)}.{nameof(m_Q.CurrentItemRecognitionInfo)}.{nameof(m_Q.CurrentItemRecognitionInfo.OriginalDictationPath)}: {m_Q?.CurrentItemRecognitionInfo?.OriginalDictationPath}", nameof(WaitIfQueueIsRunning));
                if (m_Q != null && m_Q.IsQueueRunning)
                {
                    Trace.LogCBegin(nameof(WaitIfQueueIsRunning));
                    
                    Action stoppedHandler = null;

                    var sw = Stopwatch.StartNew();
                    try
                    {
                        var stopReceived = false;
                        // The handler detaches itself when it fires. The finally detaches it again
                        // in case it never fired, for example when the loop throws.
                        stoppedHandler = () =>
                        {
                            Trace.LogC("m_Q.QueueStopped event received!", nameof(WaitIfQueueIsRunning));
                            stopReceived = true;
                            try
                            {
                                m_Q.QueueStopped -= stoppedHandler;
                            }
                            catch (Exception exc)
                            {
                                Trace.LogErrorC(exc, nameof(WaitIfQueueIsRunning));
                            }
                        };
                        m_Q.QueueStopped += stoppedHandler;
                        // The queue may have stopped before the handler was attached.
                        if (!m_Q.IsQueueRunning)
                        {
                            stopReceived = true;
                        }

                        // Used only to limit the progress log to about once per second.
                        var progress = DateTime.Now;

                        var wasAborted = false;

                        do
                        {
                            if((DateTime.Now - progress).TotalSeconds > 1.0)
                            {
                                progress = DateTime.Now;
                                Trace.LogC($"Waiting for m_Q.Stopped event: {DateTime.Now:HH:mm:ss}", nameof(WaitIfQueueIsRunning));
                            }

                            // Keeps processing Windows Forms messages for this thread on every
                            // loop pass while it waits.
                            System.Windows.Forms.Application.DoEvents();
                            
                            if(!wasAborted)
                            {
                                // The abort is requested once, on the first pass after 14 seconds
                                // (for example at 14.01 s). wasAborted stops it from being sent
                                // again, and the loop then keeps waiting for the stop event.
                                if(sw.Elapsed.TotalSeconds > 14.0)
                                {
                                    wasAborted = true;
                                    m_Q.ConfirmAbortForSRServer();
                                }
                            }
                        } while (!stopReceived);
                    }
                    finally
                    {
                        Trace.LogCEnd(nameof(WaitIfQueueIsRunning));
                        if(stoppedHandler != null && m_Q != null)
                        {
                            try
                            {
                                m_Q.QueueStopped -= stoppedHandler;
                            }
                            catch (Exception exc)
                            {
                                Trace.LogErrorC(exc, nameof(WaitIfQueueIsRunning));
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
            }
        }

        /// <summary>
        /// Components are released in the order given, and null ones are skipped. Exceptions are
        /// not caught here, so one that throws skips the rest and leaves DeinitializeSteps before
        /// the wrapper and telemetry steps.
        /// </summary>
        private void DeinitializeCustomComponents(params IDeinitializableComponent[] components)
        {
            Trace.LogEnter(CLASS_NAME, "DeinitializeCustomComponents");

            foreach(var component in components)
            {
                component?.Deinitialize();
            }
        }
    }
}
