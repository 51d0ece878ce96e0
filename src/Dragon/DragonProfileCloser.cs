/*
 * Closes the open Dragon user profile after the recognition queue has stayed idle for a configured
 * number of minutes. Initialize reads the minute count from the registry, keeping 30 by default; 0
 * turns the feature off. CheckAndCloseProfileIfNeeded is then called repeatedly and runs a small
 * idle timer: the first idle check records the time and marks a close as pending, any busy check
 * clears the mark, and an idle check after the delay closes the profile with saving.
 */
using System;
using Microsoft.Win32;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Common.SystemSettings;
using Zentevik.GALNENIA.SpeechExec.Recognition.Offline.Interfaces;
using Zentevik.GALNENIA.SpeechExec.Recognition.Helpers;

namespace SEEDNSSrServerImpl.Dragon
{
    public class DragonProfileCloser
    {
        private const int DEFAULT_CLOSE_DRAGON_PROFILES_AFTER_X_MINUTES = 30;
        private const string REGKEY_NAME_CLOSE_DRAGON_PROFILES_AFTER_X_MINUTES = "CloseDragonProfilesAfterXMinutes";

        private ISRQueueManagerStatus _queueManagerStatus;

        private int _closeDragonProfilesAfterXMinutes;
        private DateTime _lastTimeQueueWasEmpty;
        /// <summary>
        /// True while an idle period is being timed; _lastTimeQueueWasEmpty only matters while this
        /// is set.
        /// </summary>
        private bool _isProfileClosePending;

        public DragonProfileCloser(ISRQueueManagerStatus queueManagerStatus)
        {
            _queueManagerStatus = queueManagerStatus;
            _closeDragonProfilesAfterXMinutes = DEFAULT_CLOSE_DRAGON_PROFILES_AFTER_X_MINUTES;
            _lastTimeQueueWasEmpty = DateTime.Now;
            _isProfileClosePending = false;
        }

        public void Initialize()
        {
            Trace.LogEnter(typeof(DragonProfileCloser).ToString(), "Initialize");

            try
            {
                object regValue = CommonRegistrySettings.CommonInstance.GetRegValue(Registry.LocalMachine, REGKEY_NAME_CLOSE_DRAGON_PROFILES_AFTER_X_MINUTES);
                // Only an int value is taken; a missing value, a value of another type or a read
                // error keeps the default.
                if (regValue != null && regValue is int)
                {
                    _closeDragonProfilesAfterXMinutes = (int)regValue;
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
        }

        public void CheckAndCloseProfileIfNeeded()
        {
            Trace.LogDebug(typeof(DragonProfileCloser).ToString(), "CheckAndCloseProfileIfNeeded");

            try
            {
                // Any queue activity, or a delay of 0, cancels the idle timer, so the next idle
                // period is timed from scratch.
                if (_closeDragonProfilesAfterXMinutes == 0 || _queueManagerStatus.IsQueueRunning || _queueManagerStatus.ActiveCount > 0)
                {
                    _isProfileClosePending = false;
                    return;
                }

                // Example with 30 minutes: the first idle check at time T sets the mark, checks
                // before T+30 change nothing, and the first check after T+30 closes the profile.
                // The delay counts from the first idle check, so its precision depends on how
                // often this method is called.
                if (_isProfileClosePending && DateTime.Now > _lastTimeQueueWasEmpty + TimeSpan.FromMinutes(_closeDragonProfilesAfterXMinutes))
                {
                    if (SingletonManager.DragonWrapper.ActualDragonProfile != null)
                    {
                        SingletonManager.DragonWrapper.DeinitializeCustom();
                        // Custom state is torn down before the user is closed, and the profile is
                        // saved on close.
                        SingletonManager.DragonWrapper.CloseUser(save: true);
                    }
                    // Cleared even when no profile was open, so the next idle check starts a new
                    // period.
                    _isProfileClosePending = false;
                    return;
                }

                // The queue is already known idle here; a period starts only if none is running,
                // so repeated idle checks do not move the start time forward.
                if (!_isProfileClosePending && _queueManagerStatus.ActiveCount == 0 && !_queueManagerStatus.IsQueueRunning)
                {
                    _lastTimeQueueWasEmpty = DateTime.Now;
                    _isProfileClosePending = true;
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
        }
    }
}
